/*
 * Carries one boolean switch, which reads false when left unset.
 */
namespace PublisherBackend.CampaignRetrievement.Campaigns.Options;

public class Cymelio
{
    public bool IsCymelioCrutchEnabled { get; set; }
}

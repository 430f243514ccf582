/*
 * Names its configuration section and holds a profile-sorting flag that stays off unless
 * configured.
 */
namespace PublisherBackend.CampaignRetrievement.Campaigns.Options;

public class CampaignRetriever
{
    public const string ConfigPath = "campaignRetrievement.campaign";

    public bool CanSortByProfile { get; set; } = false;
}

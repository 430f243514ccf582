/*
 * Mutable campaign holder with an id, a code and a list of mechanics, each carrying an id, a code
 * and an optional track limit.
 */
namespace PublisherBackend.CampaignRetrievement.Campaigns;

public class CampaignInfo
{
    public Guid Id { get; set; }

    public string Code { get; set; }

    public List<MechanicData> Mechanics { get; set; }

    public sealed record MechanicData(
        Guid Id,
        string Code,
        int? MaxTracksCount);
}

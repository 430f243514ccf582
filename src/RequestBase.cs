/*
 * Optional campaign and tab codes shared by derived request records.
 */
namespace PublisherBackend.CampaignRetrievement;

public abstract record RequestBase
{
    public string? CampaignCode { get; set; }
    public string? TabCode { get; set; } = null;
}

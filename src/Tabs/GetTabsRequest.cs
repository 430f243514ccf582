/*
 * Tab request that adds the customer id to the inherited codes.
 */
namespace PublisherBackend.CampaignRetrievement.Tabs;

public sealed record GetTabsRequest : RequestBase
{
    public string CustomerId { get; set; } = null!;
}

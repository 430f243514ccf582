/*
 * Immutable summary of a campaign: its code and name, object type and products title.
 */
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.CampaignRetrievement.Campaigns;

public sealed record CampaignOverview(string Code, string Name, CampaignObjectType ObjectType, string ProductsTitle);

/*
 * Immutable record holding a named string value and a flag marking it depleted.
 */
namespace PublisherBackend.CampaignRetrievement.Campaigns;

public sealed record CampaignArtifact(string Name, string Value, bool IsDepleted);

/*
 * A record that pairs a tab code with a tag array. Record equality compares the array by
 * reference.
 */
namespace PublisherBackend.CampaignRetrievement.Campaigns.Models;

public sealed record TabModel(
    string Code,
    string[] Tags
);

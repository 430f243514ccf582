/*
 * Empty sealed record with no members, naming a type in this assembly.
 */
namespace PublisherBackend.CampaignRetrievement;

public sealed record AssemblyMarker;

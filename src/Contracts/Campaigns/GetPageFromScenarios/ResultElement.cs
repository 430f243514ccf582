/*
 * Immutable response row for a scenarios page: campaign identity and texts, its time window, track
 * totals, and customer-specific flags.
 */
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.CampaignRetrievement.Contracts.Campaigns.GetPageFromScenarios;

public sealed record ResultElement
{
    public Guid Id { get; init; }
    public Guid PublisherId { get; init; }
    public string Code { get; init; } = null!;
    public CampaignObjectType ObjectType { get; init; }
    /// <summary>
    /// StartedAt is required here although the stored campaign's StartedAt is nullable.
    /// </summary>
    public DateTime StartedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
    public string Name { get; init; } = null!;
    public string? Description { get; init; }
    public string? ProductsDescription { get; init; }
    public string? ProductsTitle { get; init; }
    /// <summary>
    /// Track totals are carried per campaign as a count and a cashback sum.
    /// </summary>
    public int TotalTracksCount { get; init; }
    public long TotalTracksCashback { get; init; }
    public string? Currency { get; init; }
    public Guid? AcceptGroupId { get; init; }
    /// <summary>
    /// Both flags are nullable, so "not known" stays distinct from false in the response.
    /// </summary>
    public bool? IsAccepted { get; init; }
    public bool? IsCampaignExhausted { get; init; }
    /// <summary>
    /// Defaults to an empty array, unlike the stored campaign's nullable Tags.
    /// </summary>
    public string[] Tags { get; init; } = [];
}

/*
 * An immutable record of one customer's track in one campaign. It holds the stage, an active flag,
 * cashback, object counts and amounts, receipt ids and creation and update times.
 */
namespace PublisherBackend.CampaignRetrievement.Campaigns.Models;

public sealed record TrackModel
{
    public Guid Id { get; init; }
    public Guid PublisherId { get; init; }
    public Guid CampaignId { get; init; }
    /// <summary>
    /// The null! initialisers only silence the compiler, so this value stays null unless an
    /// initializer or deserialization sets it.
    /// </summary>
    public string CampaignCode { get; init; } = null!;
    public string CustomerId { get; init; } = null!;
    public int Stage { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// Null here is distinct from a cashback of zero.
    /// </summary>
    public long? TotalCashback { get; init; }
    public string? CampaignMechanicsCode { get; init; }
    public decimal AverageObjectsAmount { get; init; }
    public decimal AverageRewardObjectsAmount { get; init; }
    public long RewardObjectsAmount { get; init; }
    public float RewardObjectsCount { get; init; }
    public long RewardObjectsLimitedAmount { get; init; }
    public float TotalObjectsCount { get; init; }
    public long TotalObjectsAmount { get; init; }
    public long TotalObjectsLimitedAmount { get; init; }
    public Guid[] ReceiptIds { get; init; } = null!;
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}

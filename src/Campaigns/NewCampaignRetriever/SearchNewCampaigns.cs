/*
 * Records that hold a campaign's caps and mechanics; each cap can also get a mutable per-customer
 * current value after it is built.
 */
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;

public sealed record MaxTracksCount(int Value)
{
    /// <summary>
    /// Stays null until assigned, and unlike Value it can change after creation; it still counts in
    /// record equality.
    /// </summary>
    public int? CurrentValueForCustomer { get; set; }
}

public sealed record MaxCashbackReward(long Value)
{
    public long? CurrentValueForCustomer { get; set; }
}

/// <summary>
/// Record equality compares the collection members by reference, not by their contents.
/// </summary>
public sealed record MechanicsDefinitionDto(
    Guid Id,
    string Code,
    bool IsDefault,
    MechanicsType Type,
    StageGoalType StageGoalType,
    StageRewardType StageRewardType,
    RewardRoundingStrategy RewardRoundingStrategy,
    IReadOnlyCollection<CampaignStage> Stages,
    MechanicsDefinitionConstraintsDto Constraints,
    IReadOnlyCollection<string> RewardableCampaignProductCodes,
    Dictionary<string, string> AdditionalConditions
);

/*
 * Data shapes for a campaign's mechanics: its type, how stage goals and rewards are counted,
 * rounding, stages as goal and reward pairs, optional numeric limits and the product codes that
 * earn rewards. Collections default to empty and Constraints to a new instance. A definition
 * created, or deserialized by Newtonsoft from JSON that omits these fields, therefore holds empty
 * values rather than null.
 */
namespace PublisherBackend.Platform.Contracts.Campaign;

public class MechanicsDefinition
{
    public Guid Id { get; set; }
    public string Code { get; set; } = null!;
    public bool IsDefault { get; set; }
    public MechanicsType Type { get; set; }
    public StageGoalType StageGoalType { get; set; }
    public StageRewardType StageRewardType { get; set; }
    public RewardRoundingStrategy RewardRoundingStrategy { get; set; }
    public IReadOnlyCollection<CampaignStage> Stages { get; set; } = [];
    public MechanicsDefinitionConstraints Constraints { get; set; } = new();
    public IReadOnlyCollection<string> RewardableCampaignProductCodes { get; set; } = [];
    public Dictionary<string, string> AdditionalConditions { get; set; } = new();
}

public class CampaignStage
{
    /// <summary>
    /// Goal is a decimal while Reward is a whole number, so a goal can be fractional but a reward
    /// cannot.
    /// </summary>
    public decimal Goal { get; set; }
    public long Reward { get; set; }
}

public class MechanicsDefinitionConstraints
{
    /// <summary>
    /// Every constraint is nullable, so an unset limit stays distinct from zero.
    /// </summary>
    public long? MinPrice { get; set; }
    public long? MinAmountForProgress { get; set; }
    public long? MaxAmount { get; set; }
    public long? MaxAmountForProgress { get; set; }
    public long? MaxTrackReward { get; set; }
    public long? MaxConsiderableAmountForReceipt { get; set; }
    public long? MaxConsiderableProgressAmountForReceipt { get; set; }
    public long? MaxConsiderableObjectsCountForReceipt { get; set; }
    public long? MaxConsiderableProgressObjectsCountForReceipt { get; set; }
    public long? MaxRewardForOneBuyerAddress { get; set; }
    public int? MaxTracksCount { get; set; }
    public MaxTracksCountForPeriod? MaxTracksCountForPeriod { get; set; }
    public long? MaxParticipationTimesForAllCustomers { get; set; }
}

/// <summary>
/// Has no members, so any JSON content for this limit is not kept.
/// </summary>
public class MaxTracksCountForPeriod;

/// <summary>
/// Holds only the image address.
/// </summary>
public class CampaignImage
{
    public string Url { get; set; } = null!;
}

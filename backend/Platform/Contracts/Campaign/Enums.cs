namespace PublisherBackend.Platform.Contracts.Campaign;

public enum CampaignType
{
    Regular,
    CustomerCampaign,
    Loyalty,
    Order,
}

/// <summary>
/// Group, CampaignGroup and Print name one kind: a campaign made of CampaignItems.
/// </summary>
public enum CampaignObjectType
{
    Campaign,
    Group,
    CampaignGroup = Group,
    Print = Group,
    Order,
}

public enum StageGoalType
{
    Amount,
    MinCheckSum = Amount,
    Receipt,
}

public enum StageRewardType
{
    Track,
    Stage,
    TrackAndStage,
    Total,
}

public enum MechanicsType
{
    Cashback,
}

public enum RewardRoundingStrategy
{
    None,
}

public enum AdditionalCampaignValidator
{
    None,
}

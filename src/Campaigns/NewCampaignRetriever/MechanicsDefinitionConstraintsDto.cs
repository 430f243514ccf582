/*
 * Copies a campaign's mechanics limits from a MechanicsDefinitionConstraints record into an object
 * whose properties stay settable afterwards. The track-count and cashback limits are supplied by
 * the caller instead of being read from that record.
 */
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;

/// <summary>
/// Every property is nullable, and a null in the source is copied as null, so no default limit is
/// filled in here.
/// </summary>
public class MechanicsDefinitionConstraintsDto
{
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
    public MaxTracksCount? MaxTracksCount { get; set; }
    public MaxCashbackReward? MaxCashbackReward { get; set; }
    public MaxTracksCountForPeriod? MaxTracksCountForPeriod { get; set; }
    public long? MaxParticipationTimesForAllCustomers { get; set; }

    /// <summary>
    /// db must not be null, since most assignments read from it. The other two arguments may be
    /// null.
    /// </summary>
    public MechanicsDefinitionConstraintsDto(
        MechanicsDefinitionConstraints db,
        MaxTracksCount? maxTracksCount,
        MaxCashbackReward? maxCashbackReward)
    {
        MinPrice = db.MinPrice;
        MinAmountForProgress = db.MinAmountForProgress;
        MaxAmount = db.MaxAmount;
        MaxAmountForProgress = db.MaxAmountForProgress;
        MaxTrackReward = db.MaxTrackReward;
        MaxConsiderableAmountForReceipt = db.MaxConsiderableAmountForReceipt;
        MaxConsiderableProgressAmountForReceipt = db.MaxConsiderableProgressAmountForReceipt;
        MaxConsiderableObjectsCountForReceipt = db.MaxConsiderableObjectsCountForReceipt;
        MaxConsiderableProgressObjectsCountForReceipt = db.MaxConsiderableProgressObjectsCountForReceipt;
        MaxRewardForOneBuyerAddress = db.MaxRewardForOneBuyerAddress;
        // These two values come from the arguments, so db is not consulted for them.
        MaxTracksCount = maxTracksCount;
        MaxCashbackReward = maxCashbackReward;
        // Unlike MaxTracksCount, the per-period track limit is still read from db.
        MaxTracksCountForPeriod = db.MaxTracksCountForPeriod;
        MaxParticipationTimesForAllCustomers = db.MaxParticipationTimesForAllCustomers;
    }
}

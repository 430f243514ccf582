/*
 * Builds one customer's view of one campaign from the campaign model, the customer's tracks,
 * artifacts and accepts, the customer's dated permission history and an optional campaign-wide
 * track record. The constructor first works out an effective finish date from the permissions. It
 * then chooses the mechanics variant for the customer, and both progress bars and last-track stage
 * progress are derived from that choice. GetCustomerCampaignBars and CalcStage are pure helpers
 * that receive the chosen mechanics, so Mechanics must be set before either is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes;
using Core.Contracts;
using Core.CustomerCampaigns.Contracts;
using Core.Extensions;
using Newtonsoft.Json.Linq;
using PublisherBackend.CampaignRetrievement.Campaigns.Models;
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;

// ReSharper disable InconsistentNaming
public class CampaignResponse
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; }
    public CampaignObjectType ObjectType { get; set; }
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// Date part only, and it can be earlier than the campaign's own finish when the customer
    /// withdrew or has a withdrawal scheduled.
    /// </summary>
    public DateTime? FinishedAt { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public JObject MarkupTags { get; set; }
    public string ProductsDescription { get; set; }
    public string ProductsTitle { get; set; }
    public MechanicsDefinitionDto Mechanics { get; set; }
    /// <summary>
    /// Stays null when the customer has no tracks or none of them is active.
    /// </summary>
    public TrackInfoDto LastTrack { get; set; }
    public int TotalTracksCount { get; set; }
    public long TotalTracksCashback { get; set; }
    public string Currency { get; set; }
    public Guid? AcceptGroupId { get; set; }
    /// <summary>
    /// True when the customer has an accept record, false when there is none but the campaign has
    /// an accept group, and otherwise null.
    /// </summary>
    public bool? IsAccepted { get; set; }
    public bool? IsCampaignExhausted { get; set; }
    public IReadOnlyDictionary<string, CampaignImage> Images { get; set; }
    public Dictionary<string, Dictionary<string, CampaignImage>> ImagesForLocalization { get; set; }
    public IReadOnlyCollection<RequiredCardType> RequiredCardTypes { get; set; }
    public IReadOnlyCollection<CampaignArtifact> Artifacts { get; set; }
    public IReadOnlyCollection<AdditionalCampaignValidator> AdditionalValidators { get; set; }
    public string[] Tags { get; set; }
    /// <summary>
    /// Null when no mechanics could be chosen for the customer.
    /// </summary>
    public CustomerCampaignBars Bars { get; set; }

    /// <summary>
    /// Leaves every property at its default.
    /// </summary>
    public CampaignResponse() { }

    public CampaignResponse(
        CampaignModel campaign,
        CustomerModel customer,
        List<CustomerCampaign> customerCampaigns,
        DateTime now,
        ResultElement campaignTrack)
    {
        // For a campaign group, the group's own entry is replaced by the tracks of all member
        // campaigns merged together.
        var customerTracks = customer.Tracks.GetValueOrDefault(campaign.Id, Array.Empty<TrackModel>());
        if (campaign.ObjectType == CampaignObjectType.CampaignGroup)
            customerTracks
                = customer.Tracks
                    .Where(x => campaign.CampaignGroupItemIds.Contains(x.Key))
                    .SelectMany(x => x.Value)
                    .ToArray();

        DateTimeOffset? finishedAt = campaign.FinishedAt;

        if (customerCampaigns.NotEmpty())
        {
            customerCampaigns = customerCampaigns.OrderBy(x => x.StartedAt).ToList();
            // The latest permission that has already taken effect (at or before now) decides which
            // branch runs.
            var lastPermission = customerCampaigns
                .Where(x => x.StartedAt <= now).MaxBy(x => x.StartedAt);
            // The customer is currently in, or has no permission yet, so only the earliest future
            // withdrawal can end participation early.
            if (lastPermission is null || lastPermission.Permission == CustomerCampaignPermission.Accepted)
            {
                var nextWithdrawal = customerCampaigns
                    .Where(x => x.StartedAt > now && x.Permission == CustomerCampaignPermission.Withdrew)
                    .MinBy(x => x.StartedAt);

                // A lifted comparison with a null operand is false. Finish 20th and withdrawal 5th
                // gives 5th. No finish and withdrawal 5th gives 5th. No withdrawal keeps the
                // finish as is, null included.
                finishedAt = nextWithdrawal?.StartedAt < finishedAt || finishedAt is null
                    ? nextWithdrawal?.StartedAt ?? finishedAt
                    : finishedAt;
            }
            else
            {
                // The customer is currently out, so walk back through past permissions while they
                // are withdrawals, moving the finish to the earliest withdrawal of that unbroken
                // run.
                foreach (var customerCampaign in customerCampaigns
                             .Where(x => x.StartedAt < now)
                             .OrderByDescending(x => x.StartedAt))
                {
                    if(customerCampaign.Permission != CustomerCampaignPermission.Withdrew) 
                        break;
                    
                    // A null finishedAt compares false, so the withdrawal date is taken. With
                    // withdrawals on the 8th and 6th, an accept on the 3rd and a finish on the
                    // 20th, the result is the 6th and the loop stops at the accept.
                    finishedAt = finishedAt < customerCampaign.StartedAt
                        ? finishedAt
                        : customerCampaign.StartedAt;
                }
            }
        }


        Id = campaign.Id;
        PublisherId = campaign.PublisherId;
        Code = campaign.Code;
        ObjectType = campaign.ObjectType;
        // A missing start becomes DateTime.MinValue. The kind is cleared so that only the calendar
        // date is carried.
        StartedAt = DateTime.SpecifyKind(campaign.StartedAt?.Date ?? DateTime.MinValue.Date, DateTimeKind.Unspecified);
        // Takes the date in the DateTimeOffset's own offset.
        FinishedAt = finishedAt?.Date;
        Name = campaign.Name;
        Description = campaign.Description;
        ProductsTitle = campaign.ProductsTitle;
        ProductsDescription = campaign.ProductsDescription;
        MarkupTags = campaign.MarkupTags;
        Images = campaign.Images;
        ImagesForLocalization = campaign.ImagesForLocalization;
        TotalTracksCount = customerTracks.Length;
        TotalTracksCashback = customerTracks.Sum(o => o.TotalCashback.GetValueOrDefault());
        Currency = campaign.Currency;
        AdditionalValidators = campaign.AdditionalValidators;
        AcceptGroupId = campaign.AcceptGroupId;
        // Null means the customer has no artifact entry for this campaign, while an empty array
        // means every artifact is depleted.
        Artifacts = customer.Artifacts.TryGetValue(campaign.Id, out var artifacts)
            ? artifacts.Where(x => !x.IsDepleted).ToArray()
            : null;
        IsCampaignExhausted = campaign.IsCampaignExhausted;
        Tags = campaign.Tags;

        // The customer's chosen mechanics code matters only when the campaign offers more than one
        // variant. An empty code falls back to the default, and a code that matches no variant
        // leaves Mechanics null.
        if (campaign.Mechanics.Count > 1 && customer.Campaigns.TryGetValue(campaign.Id, out var value))
            Mechanics = string.IsNullOrEmpty(value.CampaignMechanicsCode)
                ? campaign.Mechanics.FirstOrDefault(x => x.IsDefault)
                : campaign.Mechanics.FirstOrDefault(x => x.Code == value.CampaignMechanicsCode);
        else
            Mechanics = campaign.Mechanics.FirstOrDefault(x => x.IsDefault);

        // Bars are built from the same track set as the totals, before the constraint current
        // values below are written.
        Bars = GetCustomerCampaignBars(Mechanics, customerTracks.ToList(), campaign, campaignTrack);

        if (customerTracks.NotEmpty())
        {
            // These current values are filled only when tracks exist, and otherwise are left as
            // they came from the campaign.
            if (Mechanics?.Constraints?.MaxTracksCount is not null)
                Mechanics.Constraints.MaxTracksCount.CurrentValueForCustomer = customerTracks.Length;

            if (Mechanics?.Constraints?.MaxCashbackReward is not null)
                Mechanics.Constraints.MaxCashbackReward.CurrentValueForCustomer = customerTracks
                    .Where(x => x.TotalCashback.HasValue)
                    .Sum(x => x.TotalCashback!.Value);
        }

        if (customer.CampaignAccepts.ContainsKey(campaign.Id))
            IsAccepted = true;
        else if (campaign.AcceptGroupId.HasValue)
            IsAccepted = false;

        // A campaign in this currency requires the customer to supply that card number.
        if (campaign.Currency == "CYMELIO")
            RequiredCardTypes = new[] { RequiredCardType.CymelioCardNumber };

        if (customerTracks.Length == 0)
            return;

        // Newest update first, so FirstOrDefault below picks the most recently updated match.
        var reversedCustomerTracks
            = customerTracks
                .OrderByDescending(o => o.UpdatedAt)
                .ToArray();

        // An active track on the chosen mechanics is preferred, and otherwise any active track is
        // used. With no active track, LastTrack stays unset.
        var lastTrack
            = (Mechanics is null
                  ? null
                  : reversedCustomerTracks.FirstOrDefault(x => x.CampaignMechanicsCode == Mechanics?.Code && x.IsActive))
              ?? reversedCustomerTracks.FirstOrDefault(x => x.IsActive);

        if (lastTrack is null)
            return;

        // Receipts are gathered from all the customer's tracks and deduplicated, so ReceiptsCount
        // covers more than the last track.
        var receiptIds = customerTracks
            .SelectMany(o => o.ReceiptIds)
            .Distinct()
            .ToArray();

        var (remainToNextStage, isStageCompleted) = CalcStage(
            lastTrack.Stage,
            lastTrack.TotalObjectsLimitedAmount,
            lastTrack.TotalObjectsCount,
            Mechanics
        );
        LastTrack = new TrackInfoDto
        {
            Id = lastTrack.Id,
            CustomerId = lastTrack.CustomerId,
            CreatedAt = lastTrack.CreatedAt,
            UpdatedAt = lastTrack.UpdatedAt,
            CampaignCode = campaign.Code,
            TotalObjectsCount = lastTrack.TotalObjectsCount,
            RewardObjectsCount = lastTrack.RewardObjectsCount,
            Stage = lastTrack.Stage,
            RemainToNextStage = remainToNextStage,
            IsStageCompleted = isStageCompleted,
            ReceiptsCount = receiptIds.Length,
            AverageObjectsAmount = lastTrack.AverageObjectsAmount,
            AverageRewardObjectsAmount = lastTrack.AverageRewardObjectsAmount,
            TotalObjectsAmount = lastTrack.TotalObjectsAmount,
            RewardObjectsAmount = lastTrack.RewardObjectsAmount,
            TotalObjectsLimitedAmount = lastTrack.TotalObjectsLimitedAmount,
            RewardObjectsLimitedAmount = lastTrack.RewardObjectsLimitedAmount,
            IsActive = lastTrack.IsActive,
            TotalCashback = lastTrack.TotalCashback.GetValueOrDefault(),
            ReceiptIds = receiptIds
        };
    }

    /// <summary>
    /// Returns null without mechanics. Otherwise it builds three bars (objects, cashback,
    /// participation), and each bar is null when it has neither a maximum nor any progress to show.
    /// </summary>
    private static CustomerCampaignBars GetCustomerCampaignBars(MechanicsDefinitionDto mechanics, List<TrackModel> customerTracks, CampaignModel campaign, ResultElement campaignTrack)
    {
        if(mechanics is null)
            return null;
        
        // Maximum objects is the track limit times the largest stage goal, for example 3 tracks ×
        // goal 500 = 1500. There is no maximum without a track limit or stages.
        decimal? maxObjectForCustomer =
            mechanics.Constraints.MaxTracksCount is not null && mechanics.Stages.Any()
                ? mechanics.Constraints.MaxTracksCount?.Value
                  * mechanics.Stages.Max(x => x.Goal)
                : null;

        // Progress is summed receipt counts or summed limited amounts depending on the goal type.
        // Another goal type throws, but only when the customer has tracks.
        float total = customerTracks.NotEmpty()
            ? (mechanics.StageGoalType switch
            {
                StageGoalType.Receipt => customerTracks.Sum(x => x.TotalObjectsCount),
                StageGoalType.Amount => customerTracks.Sum(x => x.TotalObjectsLimitedAmount),
                _ => throw new ArgumentOutOfRangeException()
            })
            : 0;

        long? maxCashbackForAll;
        if (campaign.ObjectType == CampaignObjectType.CampaignGroup)
        {
            // A group uses its campaign-level cashback cap instead of one derived from mechanics.
            maxCashbackForAll = campaign.MaxCashbackReward;
        }
        else
        {
            // For TrackAndStage, each stage reward is clipped to the per-track cap: limit 2, cap
            // 300 and stage rewards 100 and 500 give 2 × max(100, 300) = 600. Total and Track need
            // a per-track cap, and Stage yields 0.
            maxCashbackForAll = mechanics.Constraints.MaxTracksCount is not null
                ? mechanics.StageRewardType switch
                {
                    StageRewardType.TrackAndStage => mechanics.Constraints.MaxTracksCount.Value *
                                                     mechanics.Stages.Max(x =>
                                                         Math.Min(mechanics.Constraints.MaxTrackReward ?? long.MaxValue,
                                                             x.Reward)),
                    StageRewardType.Total => mechanics.Constraints.MaxTrackReward is not null
                        ? mechanics.Constraints.MaxTracksCount.Value * mechanics.Constraints.MaxTrackReward.Value
                        : null,
                    StageRewardType.Track => mechanics.Constraints.MaxTrackReward is not null
                        ? mechanics.Constraints.MaxTracksCount.Value * mechanics.Constraints.MaxTrackReward.Value
                        : null,
                    StageRewardType.Stage => 0,
                    _ => throw new ArgumentOutOfRangeException(),
                }
                : null;
        }


        long totalCashback = customerTracks.NotEmpty()
            ? customerTracks
                .Where(x => x.TotalCashback.HasValue)
                .Sum(x => x.TotalCashback!.Value)
            : 0;

        var participationTimesForAllCustomers = mechanics.Constraints.MaxParticipationTimesForAllCustomers;
        // The campaign-wide participation count comes from the track record's values bag, and 0 is
        // used when the record or value is absent.
        int totalParticipationTimesForAllCustomers = campaignTrack?.ValuesBag["participationTimesForAllCustomers"]?.Value<int?>() ?? 0;

        return new(maxObjectForCustomer.HasValue || total != 0
            ? new(maxObjectForCustomer, (decimal)total)
            : null,
            maxCashbackForAll.HasValue || totalCashback != 0
                ? new(maxCashbackForAll, totalCashback)
                : null,
            participationTimesForAllCustomers.HasValue
            ? new(participationTimesForAllCustomers, totalParticipationTimesForAllCustomers)
            : null);
    }

    /// <summary>
    /// Stage is used as a zero-based index into Stages, so it selects the goal of the next stage.
    /// When stage is at or past the stage count there is no next goal, and the result is (0,
    /// false).
    /// </summary>
    private static (decimal remainToNextStage, bool isStageCompleted) CalcStage(int stage,
        long totalObjectsLimitedAmount,
        float totalObjectsCount,
        MechanicsDefinitionDto mechanics)
    {
        if (mechanics is null || stage > mechanics.Stages.Count)
            return (decimal.Zero, false);

        if (mechanics.Stages.Count == stage)
            return (decimal.Zero, false);

        var campaignStage = mechanics.Stages.ElementAt(stage);
        if (mechanics.StageGoalType == StageGoalType.Amount)
        {
            // Goal 1000 with a limited amount of 750 leaves 250 and is not complete. An amount of
            // 1200 gives -200, which counts as complete.
            var remainToNextStage = campaignStage.Goal - totalObjectsLimitedAmount;
            return (remainToNextStage, remainToNextStage <= decimal.Zero);
        }

        // Any goal type other than Amount is measured against the object count.
        var remain = campaignStage.Goal - (decimal)totalObjectsCount;

        return (remain, remain <= decimal.Zero);
    }
}

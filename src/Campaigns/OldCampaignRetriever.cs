/*
 * Builds campaign responses for a publisher, either as a filtered list or as a single campaign
 * looked up by code or id, optionally enriched with one customer's progress. Each entry point
 * loads campaign rows through the EF context and turns their stored mechanics JSON into
 * CampaignInfo records. When a customer id is given, it fetches that customer's campaign
 * permission entries through MediatR and gathers tracks, accepts and artifacts into a
 * CustomerModel. BuildDto then merges one campaign row with that CustomerModel and the campaign's
 * permission entries into a CampaignResponse. The list path first reads a Redis entry keyed by a
 * hash of the request, and a per-publisher config flag can replace the whole list with a fixed
 * pair of campaigns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PublisherBackend.ConfigHub.Client;
using Core.Contracts;
using Core.Exceptions;
using Core.Extensions;
using Core.RedisStorage;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.Campaign.Management.Contracts.TracksForPublisher;
using PublisherBackend.CampaignRetrievement.CreateUtmCustomerPermission;
using PublisherBackend.CampaignRetrievement.Campaigns.Models;
using PublisherBackend.CampaignRetrievement.Contracts;
using PublisherBackend.CustomerManagement;
using PublisherBackend.CustomerManagement.CampaignPermissioning;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using StackExchange.Redis;
using Track = Platform.Campaign.Management.Contracts.TracksForPublisher.Track;

namespace PublisherBackend.CampaignRetrievement.Campaigns;

using Campaign = PublisherBackend.Storage.Models.Campaign;

/// <summary>
/// Implements ICampaignRetriever; every field is readonly and set once in the constructor, so
/// per-request data travels only through method parameters and locals.
/// </summary>
public class OldCampaignRetriever : ICampaignRetriever
{
    private readonly PublisherBackendDbContext dbContext;
    /// <summary>
    /// Each converter deserializes one of the JSON text columns stored on a campaign row;
    /// campaignsConverter instead turns a cached Redis payload back into campaign rows.
    /// </summary>
    private readonly IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> mechanicConverter;
    private readonly IJsonObjectConverter<JObject> markupTagsConverter;
    private readonly IJsonObjectConverter<Dictionary<string, CampaignImage>> imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, CampaignImage>>> imagesForLocalizationDictionaryConverter;
    private readonly IJsonObjectConverter<IReadOnlyCollection<Campaign>> campaignsConverter;
    private readonly ICampaignPermissionFilter campaignPermissionFilter;
    private readonly IConfigHubClient configHub;
    private readonly IMediator mediator;
    /// <summary>
    /// Redis database handle resolved once in the constructor and reused for both the marker-key
    /// check and the campaign cache lookup.
    /// </summary>
    private readonly IDatabase _cache;

    public OldCampaignRetriever(
        PublisherBackendDbContext dbContext,
        IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> mechanicConverter,
        IJsonObjectConverter<JObject> markupTagsConverter,
        IJsonObjectConverter<Dictionary<string, CampaignImage>> imagesDictionaryConverter,
        IJsonObjectConverter<Dictionary<string, Dictionary<string, CampaignImage>>> imagesForLocalizationDictionaryConverter,
        IJsonObjectConverter<IReadOnlyCollection<Campaign>> campaignsConverter,
        ICampaignPermissionFilter campaignPermissionFilter,
        IRedisDatabaseProvider cache,
        IConfigHubClient configHub,
        IMediator mediator)
    {
        this.dbContext = dbContext;
        this.mechanicConverter = mechanicConverter;
        this.markupTagsConverter = markupTagsConverter;
        this.imagesDictionaryConverter = imagesDictionaryConverter;
        this.imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
        this.campaignsConverter = campaignsConverter;
        this.campaignPermissionFilter = campaignPermissionFilter;
        this.configHub = configHub;
        this.mediator = mediator;
        _cache = cache.GetDatabase();
    }

    /// <summary>
    /// Returns all matching campaigns in one page: the total passed to the collection is simply the
    /// number of built responses, and no skip or take is applied here.
    /// </summary>
    public async Task<IPageableReadOnlyCollection<CampaignResponse>> Get(GetCampaignsPageRequest request, Guid publisherId, CancellationToken ct)
    {
        var isCymelioCrutchEnabled = await configHub.GetBool("cymelio.isCymelioCrutchEnabled", publisherId);
        // The flag is read per publisher; the marker key joins the customer id and publisher id
        // with no separator, and all three conditions must hold before the normal pipeline is
        // bypassed.
        if (isCymelioCrutchEnabled && !string.IsNullOrEmpty(request.CustomerId) && await _cache.KeyExistsAsync($"cymelio_crutch_customer_{request.CustomerId}{publisherId}"))
        {
            // These responses are built with CustomerModel.Empty and no permission entries, so
            // they carry no tracks, accepts or artifacts for the customer.
            var cymelioCrutchCampaigns = await GetCymelioCrutchCampaignsAsync(publisherId, ct);
            return new PageableReadOnlyCollection<CampaignResponse>(cymelioCrutchCampaigns.Count, cymelioCrutchCampaigns);
        }

        var campaigns = await GetCachedCampaigns(request, publisherId, ct);

        var campaignsInfo = new List<CampaignInfo>();

        // Only campaigns whose mechanics JSON yields at least one definition enter campaignsInfo;
        // campaigns without mechanics are still returned but are left out of the customer queries
        // below.
        foreach (var campaign in campaigns)
        {
            var mechanics = string.IsNullOrEmpty(campaign.Mechanics)
                ? new List<MechanicsDefinition>()
                : mechanicConverter.Deserialize(campaign.Mechanics).ToList();
            if (mechanics.NotEmpty())
            {
                var mechanicInfos = mechanics.Select(m => new CampaignInfo.MechanicData(m.Id, m.Code,
                    m.Constraints?.MaxTracksCount)).ToList();

                campaignsInfo.Add(new CampaignInfo {Id = campaign.Id, Code = campaign.Code, Mechanics = mechanicInfos});
            }
        }

        var customerData = CustomerModel.Empty;
        List<Core.CustomerCampaigns.Contracts.CustomerCampaign> customerCampaigns = null;
        if(!string.IsNullOrEmpty(request.CustomerId))
        {
            // The resulting permission entries feed both GetCustomerCampaignData and the
            // per-campaign slices handed to BuildDto.
            var customerCampaignsResponse = await mediator.Send(new Core.CustomerCampaigns.Contracts.GetPage.Query
            {
                PublisherId = publisherId,
                CustomerId = request.CustomerId,
                CampaignCodes = campaignsInfo.Select(c => c.Code).ToList(),
                StartedAtTo = DateTimeOffset.UtcNow
            }, ct);

            // A null response leaves customerCampaigns null, and BuildDto then keeps each
            // campaign's own finish date.
            customerCampaigns = customerCampaignsResponse?.Items.ToList();
            customerData = await GetCustomerCampaignData(publisherId, request.CustomerId, campaignsInfo, customerCampaigns, ct);
        }

        // PLINQ builds the DTOs concurrently, and its OrderBy still yields the final array sorted
        // by SortOrder; each campaign gets only the permission entries whose CampaignCode equals
        // its code, or null when no customer was given.
        var results = campaigns.AsParallel().WithDegreeOfParallelism(Environment.ProcessorCount)
            .OrderBy(x => x.SortOrder).Select(campaign =>
                BuildDto(campaign, customerData, customerCampaigns?.Where(x => x.CampaignCode == campaign.Code)
                    .ToList())).ToArray();

        return new PageableReadOnlyCollection<CampaignResponse>(results.Length, results);
    }
    
    /// <summary>
    /// Returns two campaigns fixed by code for the publisher, skipping soft-deleted rows but
    /// applying no date, search, tag or permission filter.
    /// </summary>
    private async Task<IReadOnlyCollection<CampaignResponse>> GetCymelioCrutchCampaignsAsync(
        Guid publisherId,
        CancellationToken ct)
    {
        var campaigns = await dbContext.Campaigns
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == publisherId &&
                        (x.Code == "magniy_08-04-21_cymelio" || x.Code == "nervo-vit_08-04-21_cymelio"))
            .ToArrayAsync(ct);

        return campaigns
            .Select(x => BuildDto(x, CustomerModel.Empty, null))
            .ToArray();
    }

    /// <summary>
    /// Loads one non-loyalty campaign by code; SingleOrDefaultAsync throws if several live rows
    /// share the code, and NotFoundException is raised when none exists. Unlike the list path, no
    /// date or permission filter applies.
    /// </summary>
    public async Task<CampaignResponse> Get(GetCampaignByCodeRequest request, Guid publisherId, CancellationToken ct)
    {
        var campaign =
            await dbContext.Campaigns
                .NotDeleted()
                .Where(x => x.Type != CampaignType.Loyalty &&
                            x.PublisherId == publisherId &&
                            x.Code == request.Code)
                .SingleOrDefaultAsync(ct);

        if (campaign == null)
            throw new NotFoundException();

        var mechanics = string.IsNullOrEmpty(campaign.Mechanics)
            ? new List<MechanicsDefinition>()
            : mechanicConverter.Deserialize(campaign.Mechanics).ToList();

        // Here the campaign always enters campaignsInfo, even with an empty mechanics list, so its
        // code is always sent in the permission query.
        var campaignsInfo = new List<CampaignInfo>
        {
            new()
            {
                Id = campaign.Id,
                Code = campaign.Code,
                Mechanics = mechanics
                    .Select(m => new CampaignInfo.MechanicData(
                        m.Id, m.Code, m.Constraints?.MaxTracksCount))
                    .ToList()
            }
        };

        var customerData = CustomerModel.Empty;
        List<Core.CustomerCampaigns.Contracts.CustomerCampaign> customerCampaigns = null;
        if(!string.IsNullOrEmpty(request.CustomerId))
        {
            var customerCampaignsResponse = await mediator.Send(new Core.CustomerCampaigns.Contracts.GetPage.Query
            {
                PublisherId = publisherId,
                CustomerId = request.CustomerId,
                CampaignCodes = campaignsInfo.Select(c => c.Code).ToList(),
                StartedAtTo = DateTimeOffset.UtcNow
            }, ct);

            customerCampaigns = customerCampaignsResponse?.Items.ToList();
            customerData = await GetCustomerCampaignData(publisherId, request.CustomerId, campaignsInfo, customerCampaigns, ct);
        }

        return BuildDto(campaign, customerData, customerCampaigns?.Where(cc => cc.CampaignCode == campaign.Code).ToList());
    }

    /// <summary>
    /// Same flow as the by-code overload, with the campaign matched by id instead of code.
    /// </summary>
    public async Task<CampaignResponse> Get(GetCampaignByIdRequest request, Guid publisherId, CancellationToken ct)
    {
        var campaign =
            await dbContext.Campaigns
                .NotDeleted()
                .Where(o => o.Type != CampaignType.Loyalty &&
                            o.PublisherId == publisherId &&
                            o.Id == request.Id)
                .SingleOrDefaultAsync(ct);

        if (campaign == null)
            throw new NotFoundException();

        var mechanics = string.IsNullOrEmpty(campaign.Mechanics)
            ? new List<MechanicsDefinition>()
            : mechanicConverter.Deserialize(campaign.Mechanics).ToList();

        var campaignsInfo = new List<CampaignInfo>
        {
            new()
            {
                Id = campaign.Id,
                Code = campaign.Code,
                Mechanics = mechanics
                    .Select(m => new CampaignInfo.MechanicData(
                        m.Id, m.Code, m.Constraints?.MaxTracksCount))
                    .ToList()
            }
        };

        var customerData = CustomerModel.Empty;
        List<Core.CustomerCampaigns.Contracts.CustomerCampaign> customerCampaigns = null;
        if(!string.IsNullOrEmpty(request.CustomerId))
        {
            var customerCampaignsResponse = await mediator.Send(new Core.CustomerCampaigns.Contracts.GetPage.Query
            {
                PublisherId = publisherId,
                CustomerId = request.CustomerId,
                CampaignCodes = campaignsInfo.Select(c => c.Code).ToList(),
                StartedAtTo = DateTimeOffset.UtcNow
            }, ct);

            customerCampaigns = customerCampaignsResponse?.Items.ToList();
            customerData = await GetCustomerCampaignData(publisherId, request.CustomerId, campaignsInfo, customerCampaigns, ct);
        }

        return BuildDto(campaign, customerData, customerCampaigns?.Where(cc => cc.CampaignCode == campaign.Code).ToList());
    }

    /// <summary>
    /// Supplies the campaign rows for the list path: a Redis hit returns the deserialized payload
    /// as is, otherwise rows are queried, date-filtered, searched, tag-filtered and
    /// permission-filtered.
    /// </summary>
    private async Task<IReadOnlyCollection<Campaign>> GetCachedCampaigns(
        GetCampaignsPageRequest request,
        Guid publisherId,
        CancellationToken ct)
    {
        var cacheKey = GetCampaignCacheKey(request.CustomerId, request.UtmOptions, request, publisherId);

        // The lookup key is the hash-based key with the publisher id appended.
        var campaignString = await _cache.StringGetAsync(cacheKey + publisherId.ToString());

        if (campaignString.HasValue)
            return campaignsConverter.Deserialize(campaignString.ToString());

        // The event is published only on a cache miss, when a customer id exists and at least one
        // of Promo or Source is non-empty; with both null the interpolation is empty and nothing
        // is sent.
        if (!string.IsNullOrEmpty(request.CustomerId) && !string.IsNullOrEmpty($"{request.UtmOptions?.Promo}{request.UtmOptions?.Source}"))
        {
            await mediator.Publish(new EventOut(request.CustomerId, request.UtmOptions, publisherId));
        }

        // A supplied LocalDateTime is used with its kind cleared, otherwise UTC now; only its Date
        // part matters below.
        var now = request.LocalDateTime.HasValue
            ? DateTime.SpecifyKind(request.LocalDateTime.Value, DateTimeKind.Unspecified)
            : DateTime.UtcNow;
        var query = dbContext.Campaigns
            .AsNoTracking()
            .NotDeleted()
            .Where(o => o.Type != CampaignType.Loyalty && o.PublisherId == publisherId)
            .Where(o => !o.StartedAt.HasValue || (o.StartedAt.HasValue && o.StartedAt.Value.Date <= now.Date))
            .Where(o => !o.FinishedAt.HasValue || (o.FinishedAt.HasValue && o.FinishedAt.Value.Date >= now.Date));

        // Matching is case-insensitive by upper-casing both sides, and a hit in the name, products
        // description or description is enough.
        if (!string.IsNullOrWhiteSpace(request.Search))
            query = query.Where(o => o.Name.ToUpper().Contains(request.Search!.ToUpper()) ||
                                     o.ProductsDescription.ToUpper().Contains(request.Search!.ToUpper()) ||
                                     o.Description.ToUpper().Contains(request.Search!.ToUpper()));

        if (!string.IsNullOrEmpty(request.Tag))
            query = query.Where(x => x.Tags.Contains(request.Tag));

        var campaigns = await query.ToListAsync(ct);

        // The filter receives the customer id and UTM options and may drop campaigns; its array is
        // what this method returns.
        var filteredCampaigns = await campaignPermissionFilter.FilterCampaigns(
                campaigns, request.CustomerId, publisherId, request.UtmOptions, ct);

        // Without a customer id, one specific campaign code is always removed from the result.
        if (string.IsNullOrEmpty(request.CustomerId))
            filteredCampaigns = filteredCampaigns.Where(x => x.Code != "pelletro-ozon-100_pg").ToArray();

        return filteredCampaigns;
    }

    private CampaignResponse BuildDto(Campaign campaign, CustomerModel customerData,
        List<Core.CustomerCampaigns.Contracts.CustomerCampaign> customerCampaigns)
    {
        // Tracks for this campaign id; empty when there is no customer or the customer has no
        // tracks here.
        var tracks = customerData.Tracks.TryGetValue(campaign.Id, out var trackArray)
            ? trackArray
            : Array.Empty<TrackModel>();

        // Default finish date is the row's own FinishedAt truncated to the day, which the
        // permission entries below may replace.
        var finishedAt = campaign.FinishedAt.HasValue
            ? DateTime.SpecifyKind(campaign.FinishedAt.Value.Date, DateTimeKind.Unspecified)
            : (DateTime?)null;
        if (customerCampaigns.NotEmpty())
        {
            var ordered = customerCampaigns.OrderBy(x => x.StartedAt);
            var active = ordered.Where(x => x.StartedAt < DateTimeOffset.UtcNow).ToList();
            // If the latest already-started entry is Denied, the campaign ends on the date of the
            // earliest future Allowed entry, or has no finish date when none exists.
            if (active.Any() && active.MaxBy(x => x.StartedAt).Permission == Core.CustomerCampaigns.Contracts.CustomerCampaignPermission.Denied)
            {
                var first = ordered.FirstOrDefault(x => x.StartedAt > DateTimeOffset.UtcNow && x.Permission == Core.CustomerCampaigns.Contracts.CustomerCampaignPermission.Allowed);
                finishedAt = first is null ? null : DateTime.SpecifyKind(first.StartedAt.Date, DateTimeKind.Unspecified);
            }
            else
            {
                // Otherwise each consecutive future Allowed entry pushes the finish date to its
                // start day, stopping at the first non-Allowed one: future entries Allowed on day
                // 10, Allowed on day 20, Denied on day 30 give day 20.
                foreach (var customerCampaign in ordered.Where(x => x.StartedAt > DateTimeOffset.UtcNow))
                {
                    if (customerCampaign.Permission != Core.CustomerCampaigns.Contracts.CustomerCampaignPermission.Allowed)
                        break;

                    finishedAt = DateTime.SpecifyKind(customerCampaign.StartedAt.Date, DateTimeKind.Unspecified);
                }
            }
        }

        var result = new CampaignResponse
        {
            Id = campaign.Id,
            Code = campaign.Code,
            ObjectType = campaign.ObjectType,
            StartedAt = DateTime.SpecifyKind(campaign.StartedAt?.Date ?? DateTime.MinValue.Date, DateTimeKind.Unspecified),
            FinishedAt = finishedAt,
            Name = campaign.Name,
            Description = campaign.Description,
            ProductsTitle = campaign.ProductsTitle,
            ProductsDescription = campaign.ProductsDescription,
            MarkupTags = campaign.MarkupTags != null ? markupTagsConverter.Deserialize(campaign.MarkupTags) : null,
            Images = !string.IsNullOrWhiteSpace(campaign.Images)
                ? imagesDictionaryConverter.Deserialize(campaign.Images)
                : new Dictionary<string, CampaignImage>(),
            ImagesForLocalization = !string.IsNullOrWhiteSpace(campaign.ImagesForLocalization)
                ? imagesForLocalizationDictionaryConverter.Deserialize(campaign.ImagesForLocalization)
                : new Dictionary<string, Dictionary<string, CampaignImage>>(),
            Currency = campaign.Currency,
            AdditionalValidators = campaign.AdditionalValidators.ToArray(),
            AcceptGroupId = campaign.AcceptGroupId,
            Tags = campaign.Tags,
            RequiredCardTypes = [],
            Artifacts = customerData.Artifacts.TryGetValue(campaign.Id, out var artifacts)
                ? artifacts.Where(x => !x.IsDepleted).ToArray()
                : null,
        };
        // The chosen definition depends on the customer's latest permission entry for this
        // campaign, as resolved in GetMechanics.
        result.Mechanics =
            GetMechanics(campaign.Mechanics, customerData.Campaigns.TryGetValue(campaign.Id, out var customerCampaignModel) ? customerCampaignModel : null);
        
        // True when an unexpired accept exists, false when the campaign has an accept group but no
        // accept; otherwise left at CampaignResponse's default.
        if (customerData.CampaignAccepts.ContainsKey(campaign.Id))
        {
            result.IsAccepted = true;
        }
        else if (campaign.AcceptGroupId.HasValue)
        {
            result.IsAccepted = false;
        }

        // Only the CYMELIO currency requires a card type; every other campaign keeps the empty
        // array set above.
        if (campaign.Currency == "CYMELIO")
        {
            result.RequiredCardTypes = new[] {RequiredCardType.CymelioCardNumber};
        }

        // Without tracks the response has no track totals and no LastTrack.
        if (!tracks.Any())
            return result;

        // With resolved mechanics, totals count only tracks recorded under that mechanics code;
        // with none, all of the campaign's tracks count. A null cashback adds zero.
        var campaignTracks = tracks.Where(x => result.Mechanics is null || x.CampaignMechanicsCode == result.Mechanics.Code).ToArray();

        result.TotalTracksCount = campaignTracks.Length;
        result.TotalTracksCashback = campaignTracks.Sum(o => o.TotalCashback ?? 0);

        // LastTrack is the most recently updated active track, restricted to the resolved
        // mechanics code when there is one; if only inactive tracks exist, it stays unset.
        var orderedTracks = tracks.OrderByDescending(o => o.UpdatedAt).ToArray();
        var track = result.Mechanics is null 
            ? orderedTracks.FirstOrDefault(x => x.IsActive) 
            : orderedTracks.FirstOrDefault(x => x.CampaignMechanicsCode == result.Mechanics.Code && x.IsActive);

        if (track is null)
            return result;

        // Receipt ids and ReceiptsCount span all of the campaign's tracks, not only the chosen
        // one, and are de-duplicated only within each track.
        var allReceiptIds = tracks.SelectMany(o => o.ReceiptIds).ToArray();

        var (stageRemains, stageCompleted) = CalcStage(track.Stage, track.TotalObjectsLimitedAmount,
            track.TotalObjectsCount, result.Mechanics);

        result.LastTrack = new TrackInfoDto
        {
            Id = track.Id,
            CustomerId = track.CustomerId,
            CreatedAt = track.CreatedAt,
            UpdatedAt = track.UpdatedAt,
            CampaignCode = campaign.Code,
            TotalObjectsCount = track.TotalObjectsCount,
            RewardObjectsCount = track.RewardObjectsCount,
            Stage = track.Stage,
            RemainToNextStage = stageRemains,
            IsStageCompleted = stageCompleted,
            ReceiptsCount = allReceiptIds.Length,
            AverageObjectsAmount = track.AverageObjectsAmount,
            AverageRewardObjectsAmount = track.AverageRewardObjectsAmount,
            TotalObjectsAmount = track.TotalObjectsAmount,
            RewardObjectsAmount = track.RewardObjectsAmount,
            TotalObjectsLimitedAmount = track.TotalObjectsLimitedAmount,
            RewardObjectsLimitedAmount = track.RewardObjectsLimitedAmount,
            IsActive = track.IsActive,
            TotalCashback = track.TotalCashback.GetValueOrDefault(),
            ReceiptIds = allReceiptIds
        };
        return result;
    }

    /// <summary>
    /// Returns what is left to reach the current stage's goal and whether it is reached. stage is a
    /// zero-based index into Stages: with three stages, stage 2 is valid while stage 3 returns (0,
    /// false), as does null mechanics.
    /// </summary>
    private static (decimal, bool) CalcStage(int stage, long totalObjectsLimitedAmount, float totalObjectsCount, MechanicsDefinition mechanics)
    {
        if (mechanics == null || stage + 1 > mechanics.Stages.Count)
            return (0m, false);

        var stageData = mechanics.Stages.ElementAt(stage);

        // MinCheckSum compares the goal with the limited amount: goal 500 and amount 320 give
        // (180, false), amount 600 gives (-100, true), keeping the negative remainder. Other goal
        // types use the object count converted to decimal.
        if (mechanics.StageGoalType == StageGoalType.MinCheckSum)
        {
            var remains = stageData.Goal - totalObjectsLimitedAmount;
            return (remains, remains <= 0);
        }
        else
        {
            var remains = stageData.Goal - (decimal)totalObjectsCount;
            return (remains, remains <= 0);
        }
    }


    /// <summary>
    /// Picks one definition from the campaign's mechanics JSON; null JSON or no match yields null,
    /// which BuildDto treats as "no mechanics filter".
    /// </summary>
    private MechanicsDefinition GetMechanics(string mechanicsJson, CustomerCampaignModel campaign)
    {
        if (string.IsNullOrEmpty(mechanicsJson))
            return null;

        var mechanics = mechanicConverter.Deserialize(mechanicsJson);

        // With fewer than two definitions or no customer entry, the IsDefault one is returned, so
        // a single definition not flagged IsDefault yields null.
        if (mechanics.Count < 2 || campaign == null)
            return mechanics.FirstOrDefault(x => x.IsDefault);

        // A customer entry carrying a mechanics code selects by code, giving null if no definition
        // has it; an entry without a code falls back to the default.
        if (!string.IsNullOrEmpty(campaign.CampaignMechanicsCode))
        {
            return mechanics.FirstOrDefault(x => x.Code == campaign.CampaignMechanicsCode);
        }

        return mechanics.FirstOrDefault(x => x.IsDefault);
    }

    /// <summary>
    /// Collects the customer's tracks, latest permission entries, unexpired accepts and artifacts,
    /// each keyed by campaign id, for BuildDto to look up.
    /// </summary>
    private async Task<CustomerModel> GetCustomerCampaignData(
        Guid publisherId,
        string customerId,
        List<CampaignInfo> campaigns,
        List<Core.CustomerCampaigns.Contracts.CustomerCampaign> customerCampaigns,
        CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var campaignIds = campaigns.Select(x => x.Id).ToArray();

        // Pages are zero-based with 100 items each, and the loop stops once a page returns fewer
        // than 100: 250 tracks take pages 0, 1 and 2, while exactly 200 needs a third, empty
        // request.
        var tracks = new List<Track>(100);
        uint page = 0;
        uint pageCount = 100;
        while (true)
        {
            var tracksPage = await mediator.Send(new GetTracksPage.Query
            {
                PublisherId = publisherId,
                CustomerId = customerId,
                CampaignIds = campaignIds,
                SkipTotalCount = true,
                Page = page,
                PageCount = pageCount
            });

            tracks.AddRange(tracksPage.Items);
            var count = tracksPage.Items.Count;
            page++;
            if (count != pageCount)
                break;
        }

        var tracksData = tracks
            .Select(x => new TrackModel
            {
                Id = x.Id,
                CampaignId = x.Campaign.Id,
                Stage = x.Stage,
                CreatedAt = x.CreatedAt,
                CustomerId = x.CustomerId,
                IsActive = x.IsActive,
                TotalCashback = x.TotalCashback,
                UpdatedAt = x.UpdatedAt,
                AverageObjectsAmount = x.AverageObjectsAmount,
                CampaignMechanicsCode = x.CampaignMechanics.Name,
                RewardObjectsAmount = x.RewardObjectsAmount,
                RewardObjectsCount = x.RewardObjectsCount,
                TotalObjectsAmount = x.TotalObjectsAmount,
                TotalObjectsCount = x.TotalObjectsCount,
                AverageRewardObjectsAmount = x.AverageRewardObjectsAmount,
                RewardObjectsLimitedAmount = x.RewardObjectsLimitedAmount,
                TotalObjectsLimitedAmount = x.TotalObjectsLimitedAmount,
                ReceiptIds = x.TrackReceiptItems.Select(t => t.DocumentId).Distinct().ToArray()
            })
            .GroupBy(x => x.CampaignId)
            .ToDictionary(x => x.Key, x => x.ToArray());

        // Each entry is tied to its campaign by code (First throws if the code is absent from
        // campaigns), and its mechanics id is turned into a code, null when unmatched. Per
        // campaign only the entry with the latest CreatedAt is kept.
        var customerCampaignsData = customerCampaigns.Select(x =>
        {
            var camp = campaigns.First(c => c.Code == x.CampaignCode);
            return new CustomerCampaignModel(camp.Id, x.CreatedAt.UtcDateTime,
                camp.Mechanics?.FirstOrDefault(m => m.Id == x.CampaignMechanicsId)?.Code);
        }).GroupBy(x => x.CampaignId)
          .ToDictionary(x => x.Key, x => x.MaxBy(t => t.CreatedAt));

        // Only accepts whose FinishedAt is still in the future count; ToDictionaryAsync throws if
        // two such rows share a campaign id.
        var campaignAccepts = await dbContext.CustomerCampaignAccepts
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.CustomerId == customerId && campaignIds.Contains(x.CampaignId) && x.FinishedAt > now)
            .ToDictionaryAsync(x => x.CampaignId, x => x.FinishedAt, ct);

        // Only reward rows with an ArtifactId become artifacts; depleted ones are kept here and
        // dropped later in BuildDto.
        var artifactData = (await dbContext.CustomerAdditionalRewards.AsNoTracking()
                .Where(x => x.CustomerId == customerId)
                .Where(x => campaignIds.Contains(x.CampaignId))
                .Where(x => x.ArtifactId.HasValue)
                .Select(x => new {x.ArtifactName, x.ArtifactValue, x.CampaignId, x.IsDepleted})
                .ToArrayAsync(ct))
            .GroupBy(x => x.CampaignId)
            .ToDictionary(x => x.Key, x =>
                x.Select(t => new CampaignArtifact(t.ArtifactName, t.ArtifactValue, t.IsDepleted))
                    .ToArray());

        // The fifth argument is always an empty dictionary.
        return new CustomerModel(tracksData, customerCampaignsData,
            campaignAccepts, artifactData,
            new Dictionary<Guid, int>());
    }
    
    /// <summary>
    /// Derives a deterministic key by serializing the customer id, UTM options, whole request and
    /// publisher id to JSON, hashing the UTF-8 bytes with SHA-256 and writing the 32 bytes as 64
    /// lowercase hex characters. Any differing request field, LocalDateTime included, produces a
    /// different key.
    /// </summary>
    private static string GetCampaignCacheKey(string customerId, UtmOptions utmOptions, GetCampaignsPageRequest request, Guid publisherId)
    {
        var fullRequest = new { customerId, utmOptions, request, publisherId };

        var jsonString = JsonConvert.SerializeObject(fullRequest);
        
        var bytesArray = Encoding.UTF8.GetBytes(jsonString);

        using var sha = System.Security.Cryptography.SHA256.Create();
        
        var hash = sha.ComputeHash(bytesArray);
        
        var hexString = string.Join(string.Empty, hash.Select(x => x.ToString("x2")));

        return $"OldCampaignRetriever-{hexString}";
    }
}

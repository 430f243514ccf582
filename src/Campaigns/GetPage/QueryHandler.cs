/*
 * Answers a paged campaign query for a publisher, with or without a known customer. Handle first
 * checks a config flag and a Redis key and, for matching customers, returns only the campaigns
 * with two fixed codes. Otherwise it loads date-valid campaigns from the database, narrows them by
 * tab, search, customer tags, permissions, segments and chains, marks exhausted ones, orders and
 * pages them, and maps them to responses. Customer campaigns, tags and the customer model are
 * fetched through IMediator once and reused by the later filters and by the mapping. Weights and
 * track state must be merged onto the models before exhaustion checks and ordering, and the total
 * count is taken before paging.
 */
using Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes;
using Core.Contracts;
using Core.Exceptions;
using Core.Extensions;
using Core.RedisStorage;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using Khaos.MediatR.Rpc.Client;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.CampaignRetrievement.Campaigns.Models;
using PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;
using PublisherBackend.CustomerManagement.CampaignPermissioning;
using PublisherBackend.CustomerManagement.UtmSourcing;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.Tag;
using StackExchange.Redis;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Core.CustomerCampaigns.Contracts;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.CampaignRetrievement.Campaigns.GetPage;

using CampaignModel = NewCampaignRetriever.CampaignModel;
using CampaignResponse = NewCampaignRetriever.CampaignResponse;

public class QueryHandler : IRequestHandler<Query, IPageableReadOnlyCollection<CampaignResponse>>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> _mechanicConverter;
    private readonly IJsonObjectConverter<JObject> _markupTagsConverter;
    private readonly IJsonObjectConverter<Dictionary<string, CampaignImage>> _imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, CampaignImage>>> _imagesForLocalizationDictionaryConverter;
    private readonly ICustomerSourceRetriever _sourceRetriever;
    private readonly IConfigHubClient _configHub;
    private readonly IDatabase _redisCache;
    private readonly IMediator _mediator;

    public QueryHandler(PublisherBackendDbContext dbContext, 
        IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> mechanicConverter,
        IJsonObjectConverter<JObject> markupTagsConverter,
        IJsonObjectConverter<Dictionary<string, CampaignImage>> imagesDictionaryConverter,
        IJsonObjectConverter<Dictionary<string, Dictionary<string, CampaignImage>>> imagesForLocalizationDictionaryConverter, 
        ICustomerSourceRetriever sourceRetriever,
        IRedisDatabaseProvider cache, 
        IConfigHubClient configHub,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _mechanicConverter = mechanicConverter;
        _markupTagsConverter = markupTagsConverter;
        _imagesDictionaryConverter = imagesDictionaryConverter;
        _imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
        _sourceRetriever = sourceRetriever;
        _configHub = configHub;
        // The Redis database is resolved once per handler instance and reused for every key check.
        _redisCache = cache.GetDatabase();
        _mediator = mediator;
    }

    public async Task<IPageableReadOnlyCollection<CampaignResponse>> Handle(Query request, CancellationToken ct)
    {
        // The Redis lookup runs only when the publisher's flag is on and a customer id is present,
        // so anonymous requests never touch Redis. The key joins customer id and publisher id with
        // no separator.
        var isCymelioCrutchEnabled = await _configHub.GetBool("cymelio.isCymelioCrutchEnabled", request.PublisherId);
        var isCymelioCrutchCustomer = false;
        if (isCymelioCrutchEnabled && !string.IsNullOrEmpty(request.CustomerId))
        {
            isCymelioCrutchCustomer = await _redisCache.KeyExistsAsync($"cymelio_crutch_customer_{request.CustomerId}{request.PublisherId}");
        }

        if (isCymelioCrutchCustomer)
        {
            var cymelioCrutchCampaigns = await GetCymelioCrutchCampaignsAsync(request.PublisherId, ct);

            // This path ignores paging, tab and search, and reports its item count as the total.
            return new PageableReadOnlyCollection<CampaignResponse>(cymelioCrutchCampaigns.Count, cymelioCrutchCampaigns); 
        }

        // Runs only for the first page (Page equal to its default) with a customer. Concatenating
        // a null promo or source yields an empty string, so the event is published when either one
        // is set.
        if (request.Page == default
            && !string.IsNullOrEmpty(request.CustomerId)
            && !string.IsNullOrEmpty(request.UtmOptions?.Promo + request.UtmOptions?.Source))
            await _mediator.Publish(new CreateUtmCustomerPermission.EventOut(request.CustomerId, request.UtmOptions, request.PublisherId));

        // A supplied local time has its kind set to Unspecified, so date checks use the caller's
        // wall-clock date; otherwise UTC now is used.
        var now = request.LocalDateTime is null ? DateTime.UtcNow : DateTime.SpecifyKind(request.LocalDateTime.Value, DateTimeKind.Unspecified);

        var filteredCampaigns = await FilterCampaignsAsync(now, request, ct);
        // An empty result here skips every customer lookup and returns an empty page.
        if (filteredCampaigns.Count == 0)
        {
            return new PageableReadOnlyCollection<CampaignResponse>();
        }
        
        List<CustomerCampaign>? customerCampaigns = null;
        List<Guid> customerTags = new();
        
        if (!string.IsNullOrEmpty(request.CustomerId))
        {
            // PageCount 10000 fetches the customer's records for all filtered codes in one page.
            // If the mediator returns null, customerCampaigns stays null and later steps treat it
            // as no records.
            customerCampaigns = (await _mediator.Send(new Core.CustomerCampaigns.Contracts.GetPage.Query
            {
                PublisherId = request.PublisherId,
                CustomerId = request.CustomerId,
                CampaignCodes = filteredCampaigns.Select(c => c.Code).ToList(),
                PageCount = 10000
            }, ct))?.Items.ToList();
        }

        if (!string.IsNullOrEmpty(request.CustomerId))
        {
            var response = await _mediator.Send(
                new Core.CustomerManagement.Contracts.Tag.Management.CustomerTag.GetQuery(
                    request.PublisherId,
                    request.CustomerId), ct);

            // For anonymous requests customerTags stays empty.
            customerTags = response.Tags.Select(x => x.Tag.Id).ToList();
        }

        // A campaign stays when it has no allowed tags or shares one with the customer, and has no
        // disallowed tags or shares none. Example: allowed {A}, disallowed {B}, customer {A, B} is
        // excluded. With no customer, every campaign that lists allowed tags is dropped.
        filteredCampaigns = filteredCampaigns
            .Where(x => x.AllowedCustomerTags.Empty() || x.AllowedCustomerTags.Any(a => customerTags.Contains(a)))
            .Where(x => x.DisallowedCustomerTags.Empty() || !x.DisallowedCustomerTags.Any(d => customerTags.Contains(d))).ToList();

        filteredCampaigns = await FilterCampaignsByCustomerPermissionAsync(filteredCampaigns, customerCampaigns,
            request.UtmOptions, request.PublisherId, request.CustomerId!, now, ct);

        // The id list covers the campaigns plus the ids of their group items, so group members
        // that were filtered out still get customer data loaded.
        var campaignsIdsPopulatedFromGroups = filteredCampaigns.Select(x => x.Id).ToList();
        var campaignGroupItemIds = filteredCampaigns.Where(x => x.CampaignGroupItemIds is not null)
            .SelectMany(x => x.CampaignGroupItemIds).ToArray();
        if (campaignGroupItemIds.NotEmpty())
        {
            campaignsIdsPopulatedFromGroups.AddRange(campaignGroupItemIds);
        }

        var campaignInfos = filteredCampaigns.Select(x =>
            new CampaignInfo
            {
                Id = x.Id,
                Code = x.Code,
                Mechanics = x.Mechanics.Select(m => new CampaignInfo.MechanicData(m.Id, m.Code,
                    m.Constraints?.MaxTracksCount?.Value)).ToList()
            }).ToList();
        // Except yields each remaining id once and skips ids already present, so every group item
        // not in the list gets one CampaignInfo carrying only its Id.
        campaignInfos.AddRange(campaignsIdsPopulatedFromGroups.Except(campaignInfos.Select(x => x.Id))
            .Select(id => new CampaignInfo { Id = id }));

        var customer = CustomerModel.Empty;
        if (!string.IsNullOrEmpty(request.CustomerId))
        {
            // The customer model carries profiles, tracks and per-campaign records keyed by
            // campaign id, used below for weights, track state and mechanic choice.
            customer = await _mediator.Send(new CampaignRetrievement.CustomerCampaigns.Get.Query(
                    request.PublisherId,
                    request.CustomerId,
                    DateTime.UtcNow,
                    campaignInfos,
                    customerCampaigns), ct);
        }

        if (customer.Profiles.Count > 0)
        {
            // GroupJoin keeps every campaign; Weight becomes the matching profile value, or 0 when
            // the customer has no profile for that id. Each model is copied with the new value.
            filteredCampaigns = filteredCampaigns.ToArray().GroupJoin(
                customer.Profiles,
                x => x.Id,
                x => x.Key,
                (model, profiles) => model with {Weight = profiles.FirstOrDefault(new KeyValuePair<Guid, int>(model.Id, 0)).Value}
            ).ToArray();
        }

        if (customer.Tracks.Count > 0)
        {
            // IsTrackActive comes from the most recently updated track among the matching entries,
            // and is false when the campaign has no tracks.
            filteredCampaigns = filteredCampaigns.ToArray().GroupJoin(
                customer.Tracks,
                x => x.Id,
                x => x.Key,
                (model, tracks) => model with
                {
                    IsTrackActive = tracks.SelectMany(x => x.Value).MaxBy(x => x.UpdatedAt)?.IsActive ?? false
                }).ToArray();
        }

        // Tracks are fetched for the distinct codes before the chain filter removes any. The
        // dictionary is keyed by campaign code.
        var campaignTracksResponse = await _mediator.Send(
            new Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes.Query(
                request.PublisherId,
                filteredCampaigns.Select(x => x.Code).Distinct().ToList()!), ct);
        var campaignTracks = campaignTracksResponse.ToImmutableDictionary(x => x.Campaign.Code);
        
        filteredCampaigns = await FilterCampaignsByChainsAsync(filteredCampaigns, request.PublisherId, request.CustomerId, ct);
        // With more than one mechanic and a customer record, the customer's chosen mechanic code
        // is used, or the default when that code is empty; otherwise the default mechanic is used.
        // If no mechanic matches, the result is null and the limit checks see no limits.
        filteredCampaigns = filteredCampaigns.Select(campaign => CheckIfCampaignIsExhausted(campaign, customer.Tracks,
            (campaign.Mechanics.Count > 1 && customer.Campaigns.TryGetValue(campaign.Id, out var customerCampaign)) ? ( 
                string.IsNullOrEmpty(customerCampaign.CampaignMechanicsCode)
                    ? campaign.Mechanics.FirstOrDefault(a => a.IsDefault)
                    : campaign.Mechanics.FirstOrDefault(c => c.Code == customerCampaign.CampaignMechanicsCode))
            : campaign.Mechanics.FirstOrDefault(d => d.IsDefault)!,
            campaignTracks)).ToArray();

        // Only campaigns flagged to hide when exhausted are dropped; other exhausted ones stay and
        // sort last.
        filteredCampaigns = filteredCampaigns.Where(x => x.HideIfPromoExhausted.GetValueOrDefault() ? !x.IsCampaignExhausted!.Value : true).ToArray();
        
        // Order: not exhausted first, then the requested code first, then for customers lower
        // Weight first and active tracks first, and finally SortOrder.
        var orderedCampaigns = filteredCampaigns
            .OrderBy(x => x.IsCampaignExhausted!.Value ? 1 : 0);
        
        if (!string.IsNullOrEmpty(request.CampaignCode))
            orderedCampaigns = orderedCampaigns.ThenByDescending(x => x.Code == request.CampaignCode);
        
        if (!string.IsNullOrEmpty(request.CustomerId))
            orderedCampaigns = orderedCampaigns.ThenBy(x => x.Weight).ThenByDescending(x => x.IsTrackActive);
        
        orderedCampaigns = orderedCampaigns
            .ThenBy(x => x.SortOrder);
        var (page, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();

        // The page index is zero-based here: page 2 with pageCount 20 skips 40 items and takes 20.
        var campaignResult = orderedCampaigns.Skip((int) (page * pageCount)).Take((int) pageCount).ToImmutableList();

        var result = await MapToResult(request.PublisherId, request.CustomerId, campaignResult, customer, customerCampaigns, campaignTracks, now, ct).ToListAsync(ct);
        // The total is the filtered count before paging, so clients can compute page counts.
        return new PageableReadOnlyCollection<CampaignResponse>(filteredCampaigns.Count, result);
    }

    /// <summary>
    /// Loads the publisher's non-deleted campaigns, excluding the CustomerCampaign type and those
    /// outside their start and finish dates. Dates are compared by day only, so a campaign starting
    /// late today counts as started all day. Then filters by tab, authorization tag and search
    /// text.
    /// </summary>
    async Task<IReadOnlyCollection<CampaignModel>> FilterCampaignsAsync(DateTime now, Query request, CancellationToken ct)
    {
        var campaigns = (await _dbContext.Campaigns.NotDeleted().AsNoTracking().Where(x => x.PublisherId == request.PublisherId)
            .Include(x => x.CampaignItems!.Where(i => i.DeletedAt == null))
            .ThenInclude(x => x.CampaignItem)
            .Include(x => x.CampaignCustomerTags.Where(t => t.DeletedAt == null))
            .Where(x =>
                x.Type != CampaignType.CustomerCampaign &&
                (!x.StartedAt.HasValue || x.StartedAt.Value.Date <= now.Date) &&
                (!x.FinishedAt.HasValue || x.FinishedAt.Value.Date >= now.Date))
            .Select(x => new CampaignModel(x, _markupTagsConverter, _imagesDictionaryConverter, _imagesForLocalizationDictionaryConverter, _mechanicConverter)).ToListAsync(ct));
        
        if (!string.IsNullOrEmpty(request.TabCode))
        {
            // An unknown or inactive tab code yields no campaigns; a tab with no tags keeps all of
            // them.
            var tab = await _dbContext.CampaignTabs.NotDeleted().Where(x => x.IsActive && x.PublisherId == request.PublisherId)
                .Select(x => new {x.Code, x.Tags}).FirstOrDefaultAsync(x => x.Code == request.TabCode, ct);

            if(tab is null)
                return Array.Empty<CampaignModel>();

            if (tab.Tags.Length != 0)
                campaigns =
                    campaigns.Where(x => x.Tags.Any(t => tab.Tags.Contains(t))).ToList();
        }
        
        // Anonymous requests never see campaigns tagged "Authorized", matched without regard to
        // case.
        if(string.IsNullOrEmpty(request.CustomerId))
            campaigns = campaigns.Where(x => !x.Tags.Contains("Authorized", StringComparer.InvariantCultureIgnoreCase)).ToList();
        
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // A campaign matches if its name, product description or description contains the
            // trimmed search text, compared in upper case.
            var search = request.Search.Trim().ToUpperInvariant();
            campaigns = campaigns.Where(x =>
                x.Name != null && x.Name.ToUpper().Contains(search) ||
                x.ProductsDescription != null && x.ProductsDescription.ToUpper().Contains(search) ||
                x.Description != null && x.Description.ToUpper().Contains(search)).ToList();
        }

        return campaigns.ToArray();
    }

    /// <summary>
    /// Returns the publisher's campaigns with the two fixed codes, each mapped with an empty
    /// customer, no customer campaigns and no tracks.
    /// </summary>
    async Task<IReadOnlyCollection<CampaignResponse>> GetCymelioCrutchCampaignsAsync(Guid publisherId, CancellationToken ct)
    {
        var campaigns = await _dbContext.Campaigns.NotDeleted().AsNoTracking()
            .Where(x => x.PublisherId == publisherId &&
                        (x.Code == "magniy_08-04-21_cymelio" || x.Code == "nervo-vit_08-04-21_cymelio")).ToArrayAsync(ct);
        
        return campaigns.Select(x => new CampaignResponse(new CampaignModel(x, _markupTagsConverter, _imagesDictionaryConverter, _imagesForLocalizationDictionaryConverter, _mechanicConverter), CustomerModel.Empty, null,
            DateTime.UtcNow, null)).ToArray();
    }

    /// <summary>
    /// Decides which campaigns the customer may see from their own permission records, their source
    /// options and their segments.
    /// </summary>
    async Task<IReadOnlyCollection<CampaignModel>> FilterCampaignsByCustomerPermissionAsync(
        IReadOnlyCollection<CampaignModel> campaigns, List<CustomerCampaign>? customerCampaigns, UtmOptions? utmOptions, Guid publisherId, string customerId, DateTime now, CancellationToken ct)
    {
        if (campaigns.Empty())
        {
            return campaigns;
        }

        var denied = new HashSet<string>();
        var allowed = new HashSet<string>();

        if (customerCampaigns.NotEmpty())
        {
            // For each code the latest record that has already started decides: UTM records are
            // compared with UTC now, others with the request's time. Permitted adds the code to
            // allowed, Denied to denied, and any other value or no started record adds it to
            // neither.
            foreach (var group in customerCampaigns.GroupBy(x => x.CampaignCode).ToArray())
            {
                var cc = group.Where(x => x.StartedAt < (x.PermissionType == PermissionType.UTM ? DateTimeOffset.UtcNow : now)).MaxBy(cc => cc.StartedAt);
                var permission = cc?.Permission;
                if (permission == CustomerCampaignPermission.Permitted)
                {
                    allowed.Add(cc!.CampaignCode);
                }
                else if (permission == CustomerCampaignPermission.Denied)
                {
                    denied.Add(cc!.CampaignCode);
                }
            }
        }

        // Source options never override the records above: a denial is skipped for an allowed
        // code, and an allowance is skipped for a denied code.
        var source = await _sourceRetriever.GetForCustomerAndExplicitUtmOptions(customerId, publisherId, utmOptions, ct);
        if(source is not null)
        {
            foreach (var x in source.CustomerSourceOptionCampaigns.Where(x => !x.DeletedAt.HasValue))
            {
                if (x.IsDenied && !allowed.Contains(x.Campaign.Code))
                {
                    denied.Add(x.Campaign.Code);
                }
                else if (!x.IsDenied && !denied.Contains(x.Campaign.Code))
                {
                    allowed.Add(x.Campaign.Code);
                }
            }
        }

        var permissions = new CampaignPermissions(allowed.ToArray(), denied.ToArray());

        var campaignIds = campaigns.Select(x => x.Id).ToList();

        var filteredBySegmentCampaignIds = await FilterBySegmentAsync(campaignIds, publisherId, customerId, ct);

        // When permissions are available, open campaigns pass unless their code is denied, and
        // restricted ones pass if allowed or in a matching segment; otherwise open campaigns pass
        // and restricted ones need a segment. A null IsAvailableForAll passes neither branch.
        return permissions.IsAvailable
            ? campaigns.Where(x => x.IsAvailableForAll == true && !permissions.DeniedCampaignCodes.Contains(x.Code) ||
                                   x.IsAvailableForAll == false && (permissions.AllowedCampaignCodes.Contains(x.Code) ||
                                                                    filteredBySegmentCampaignIds.Contains(x.Id))).ToArray()
            : campaigns.Where(x => x.IsAvailableForAll == true ||
                                   x.IsAvailableForAll == false && filteredBySegmentCampaignIds.Contains(x.Id)).ToArray();
    }
    
    /// <summary>
    /// Returns, in input order, the ids that have a segment-campaign row for the publisher with
    /// Permission 1 whose segment contains the customer.
    /// </summary>
    async Task<List<Guid>> FilterBySegmentAsync(List<Guid> campaignIds, Guid publisherId, string customerId,
        CancellationToken ct)
    {
        var segmentCampaigns = await _dbContext.SegmentCampaigns.NotDeleted().AsNoTracking()
            .Where(x => x.PublisherId == publisherId)
            .Include(x => x.Segment).ThenInclude(x => x.CustomerSegments)
            .Where(x => x.Permission == 1 && x.Segment.CustomerSegments.Any(cs => cs.CustomerId == customerId))
            .Select(x => x.CampaignId).ToListAsync(ct);

        return campaignIds.Where(x => segmentCampaigns.Contains(x)).ToList();
    }
    
    /// <summary>
    /// Streams one response per model. Track data is attached only to campaigns whose markup tag
    /// showMaxParticipationTimesForAllCustomers equals exactly "true"; the rest get null.
    /// </summary>
    async IAsyncEnumerable<CampaignResponse> MapToResult(Guid publisherId, string? customerId, IReadOnlyCollection<CampaignModel> campaignModels, CustomerModel customer, List<CustomerCampaign>? customerCampaigns, ImmutableDictionary<string, ResultElement> campaignTracksResponse, DateTime now,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!campaignModels.Any())
            yield break;
        
        var campaignCodesThatNeedCampaignTracksLookup = campaignModels
            .Where(campaign => (campaign.MarkupTags.Value<string?>(
                "showMaxParticipationTimesForAllCustomers") ?? "").Equals("true")).ToImmutableDictionary(campaign => campaign.Code);

        Dictionary<string, ResultElement>? campaignTracks = campaignTracksResponse.Where(x => campaignCodesThatNeedCampaignTracksLookup.ContainsKey(x.Key))
                .ToDictionary(x => x.Key, x => x.Value);

        foreach (var model in campaignModels)
        {
            yield return new CampaignResponse(model, customer,
                customerCampaigns?.Where(cc => cc.CampaignCode == model.Code).ToList(), now, campaignTracks.GetValueOrDefault(model.Code));
        }
    }

    /// <summary>
    /// Sets IsCampaignExhausted on the given model and returns the same instance. A campaign is
    /// exhausted when either its inactive-track count or its all-customer participation count
    /// reaches the mechanic's limit.
    /// </summary>
    CampaignModel CheckIfCampaignIsExhausted(CampaignModel campaign, IReadOnlyDictionary<Guid, TrackModel[]> campaignsTracks, MechanicsDefinitionDto? mechanic, ImmutableDictionary<string, Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes.ResultElement> campaignTracks)
    {
        var isExhausted = false;
        var tracksIsExhausted = false;
        var participationTimesIsExhausted = false;
        
        var maxTracksCount = mechanic?.Constraints?.MaxTracksCount?.Value;
        var tracks = campaignsTracks.GetValueOrDefault(campaign.Id, Array.Empty<TrackModel>());

        // The track limit is checked only when the mechanic sets one and the campaign has its own
        // tracks or group items.
        if (maxTracksCount.HasValue && (tracks.NotEmpty() || campaign.CampaignGroupItemIds is not null))
        {
            var actualTracks = tracks.Where(t => !t.IsActive).ToArray();

            if (campaign.ObjectType == CampaignObjectType.Group)
            {
                // For group objects, inactive tracks across all of the group's item campaigns are
                // counted instead of the group's own tracks.
                actualTracks = campaignsTracks.Where(x => campaign.CampaignGroupItemIds.Contains(x.Key)).SelectMany(x => x.Value).Where(t => !t.IsActive).ToArray();
            }
            
            
            // Example: limit 3 with 3 inactive tracks is exhausted. With no inactive tracks it
            // never is, even when the limit is 0.
            if (actualTracks.Any() && actualTracks.Length >= maxTracksCount!.Value)
            {
                tracksIsExhausted = true;
            }
        }
        
        var maxParticipationTimesForAllCustomers = mechanic?.Constraints?.MaxParticipationTimesForAllCustomers;
        if (maxParticipationTimesForAllCustomers.HasValue)
        {
            // A missing campaign entry or a missing value counts as 0. Example: limit 100 with 100
            // participations is exhausted.
            var participationTimesForAllCustomers =
                campaignTracks.TryGetValue(campaign.Code, out var results)
                    ? results?.ValuesBag["participationTimesForAllCustomers"]?.Value<int?>() ?? 0
                    : 0;

            if (participationTimesForAllCustomers >= maxParticipationTimesForAllCustomers.Value)
            {
                participationTimesIsExhausted = true;
            }
        }

        if (tracksIsExhausted || participationTimesIsExhausted)
        {
            isExhausted = true;
        }
        
        campaign.IsCampaignExhausted = isExhausted;
        return campaign;
    }

    /// <summary>
    /// Hides campaigns that sit in a chain but are not that chain's current step.
    /// </summary>
    async Task<IReadOnlyCollection<CampaignModel>> FilterCampaignsByChainsAsync(IReadOnlyCollection<CampaignModel> campaigns, Guid publisherId, string? customerId, CancellationToken ct)
    {
        if (campaigns.Empty()) return campaigns;
        // Building the dictionary requires campaign codes to be unique among the candidates.
        var campaignsDictionary = campaigns.ToImmutableDictionary(campaign => campaign.Code);
        var campaignCodes = campaignsDictionary.Keys.ToImmutableList();
        
        var chains =
            await _mediator.Send(new Campaign.Retriever.Contracts.Chains.GetCurrentChainsForCampaigns.Query(
                publisherId,
                customerId,
                campaignCodes), ct);

        var campaignInChainCodes = ImmutableHashSet<string>.Empty;
        foreach (var chain in chains)
        {
            // When the current step is not among the candidates, every code in the chain is
            // hidden. Example: chain [A, B, C] with current D removes A, B and C; with current B
            // only B stays.
            if (!campaignCodes.Contains(chain.CurrentCampaignCode))
            {
                var codes = chain.CampaignCodesInChain.ToImmutableHashSet();
                campaignInChainCodes = campaignInChainCodes.Union(codes);
            }
            else
            {
                var codes = chain.CampaignCodesInChain.ToImmutableHashSet().Remove(chain.CurrentCampaignCode);
                campaignInChainCodes = campaignInChainCodes.Union(codes);      
            }
        }

        // ExceptBy keeps input order and removes every campaign whose code is in the hidden set.
        return campaigns.ExceptBy(campaignInChainCodes, model => model.Code).ToArray();
    }
}

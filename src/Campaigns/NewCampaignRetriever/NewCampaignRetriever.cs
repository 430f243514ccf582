/*
 * Loads one non-order campaign for a publisher, by code or by id, and turns it into a response
 * with customer-specific data and an exhaustion flag; it also lists overview rows for current and
 * recently ended campaigns. Both GetAsync overloads read without change tracking, load only
 * campaign-item links whose DeletedAt is null, and hand the entity to one shared builder. The
 * builder throws when nothing was found and gathers the campaign id plus any print item ids. When
 * a customer id is given, it fetches that customer's campaigns through the mediator before
 * querying customer tracks, because the tracks query takes those campaigns as input. Finally it
 * sets IsCampaignExhausted on the model before wrapping it in the response.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes;
using Core.Exceptions;
using Core.Extensions;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CampaignRetrievement.Campaigns.Models;
using PublisherBackend.CampaignRetrievement.Campaigns.Options;
using PublisherBackend.CampaignRetrievement.CustomerCampaigns.Get;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;

public class NewCampaignRetriever : INewCampaignRetriever
{
	private readonly PublisherBackendDbContext _dbContext;
	private readonly IJsonObjectConverter<Dictionary<string, CampaignImage>> _imagesDictionaryConverter;
	private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, CampaignImage>>> _imagesForLocalizationDictionaryConverter;
	private readonly IJsonObjectConverter<JObject> _markupTagsConverter;
	private readonly IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> _mechanicConverter;
	/// <summary>
	/// Holds the day window that GetOverviewAsync uses to keep finished or deleted campaigns in the
	/// overview.
	/// </summary>
	private readonly CampaignMaxTime _options;
	private readonly IMediator _mediator;

	public NewCampaignRetriever(
		PublisherBackendDbContext dbContext,
		IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> mechanicConverter,
		IJsonObjectConverter<JObject> markupTagsConverter,
		IJsonObjectConverter<Dictionary<string, CampaignImage>> imagesDictionaryConverter,
		IJsonObjectConverter<Dictionary<string, Dictionary<string, CampaignImage>>> imagesForLocalizationDictionaryConverter,
		IOptions<CampaignMaxTime> options,
		IMediator mediator)
	{
		_dbContext = dbContext;
		_mechanicConverter = mechanicConverter;
		_markupTagsConverter = markupTagsConverter;
		_imagesDictionaryConverter = imagesDictionaryConverter;
		_imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
		_options = options.Value;
		_mediator = mediator;
	}

	public async Task<CampaignResponse> GetAsync(GetCampaignByCodeRequest request, Guid publisherId, CancellationToken ct)
	{
		// SingleOrDefaultAsync returns null when no campaign matches and throws when more than one
		// non-order campaign of this publisher shares the code.
		PublisherBackend.Storage.Models.Campaign? campaign = await _dbContext.Campaigns
			.AsNoTracking()
			.NotDeleted()
			.Include(x => x.CampaignItems.Where(i => i.DeletedAt == null))
			.ThenInclude(x => x.CampaignItem)
			.Where(x => x.Type != CampaignType.Order && x.PublisherId == publisherId)
			.Where(x => x.Code == request.Code)
			.SingleOrDefaultAsync(ct);

		return await GetCampaignResponseAsync(campaign, request.CustomerId, publisherId, ct);
	}

	public async Task<CampaignResponse> GetAsync(GetCampaignByIdRequest request, Guid publisherId, CancellationToken ct)
	{
		// Returns null when no campaign matches; the builder below turns that null into a
		// NotFoundException.
		PublisherBackend.Storage.Models.Campaign? campaign = await _dbContext.Campaigns.AsNoTracking()
			.NotDeleted()
			.Include(x => x.CampaignItems.Where(i => i.DeletedAt == null))
			.ThenInclude(x => x.CampaignItem)
			.FirstOrDefaultAsync(o => o.Id == request.Id && o.PublisherId == publisherId && o.Type != CampaignType.Order, ct);

		return await GetCampaignResponseAsync(campaign, request.CustomerId, publisherId, ct);
	}

	public Task<CampaignOverview[]> GetOverviewAsync(Guid publisherId, CancellationToken ct)
	{
		DateTime now = DateTime.UtcNow;
		// With Days = 30 and now at 31 March, dateLimit is 1 March, so campaigns that ended or
		// were deleted before that day drop out.
		DateTime dateLimit = now.AddDays(-_options.Days);

		// A campaign qualifies if it has started by today or has no start date, and then either it
		// is not deleted and has no finish date or finished on or after dateLimit's day, or it is
		// deleted after dateLimit and started no later than its deletion day. Unlike GetAsync,
		// this can return deleted campaigns. The DeletedAt check compares full timestamps, while
		// the other checks compare only dates.
		return _dbContext.Campaigns
			.AsNoTracking()
			.Where(x => x.PublisherId == publisherId
				&& x.Type != CampaignType.Order
				&& (!x.StartedAt.HasValue || (x.StartedAt.HasValue && x.StartedAt.Value.Date <= now.Date))
				&& ((x.DeletedAt == null && (!x.FinishedAt.HasValue || (x.FinishedAt.HasValue && x.FinishedAt.Value.Date >= dateLimit.Date)))
					|| (x.DeletedAt != null && (!x.StartedAt.HasValue || (x.StartedAt.HasValue && x.StartedAt.Value.Date <= x.DeletedAt.Value.Date))
						&& x.DeletedAt > dateLimit)))
			.Select(x => new CampaignOverview(x.Code, x.Name, x.ObjectType, x.ProductsTitle))
			.ToArrayAsync(ct);
	}

	private async Task<CampaignResponse> GetCampaignResponseAsync(PublisherBackend.Storage.Models.Campaign campaign, string customerId, Guid publisherId, CancellationToken ct)
	{
		// Both GetAsync overloads pass a possibly null entity here, so this is the single place
		// where a missing campaign becomes NotFoundException.
		if (campaign == null)
		{
			throw new NotFoundException();
		}

		List<Guid> campaignIds = new()
		{
			campaign.Id
		};

		// For print campaigns the linked item ids join the campaign id, so the customer query also
		// returns tracks for those items.
		if (campaign.ObjectType == CampaignObjectType.Print)
		{
			List<Guid>? printIds = campaign.CampaignItems.Select(x => x.CampaignItem.Id).ToList();
			if (printIds.NotEmpty())
			{
				campaignIds.AddRange(printIds);
			}
		}

		// A null or empty Mechanics string yields an empty list instead of a deserialization
		// attempt.
		List<MechanicsDefinition> mechanicsDefinitions = string.IsNullOrEmpty(campaign.Mechanics)
			? new List<MechanicsDefinition>()
			: _mechanicConverter.Deserialize(campaign.Mechanics).ToList();

		CustomerModel customerModel = CustomerModel.Empty;
		List<Core.CustomerCampaigns.Contracts.CustomerCampaign>? customerCampaigns = null;

		// Without a customer id, customerModel stays Empty and customerCampaigns stays null, so
		// the response carries no customer data.
		if (!string.IsNullOrEmpty(customerId))
		{
			Core.Contracts.PageableReadOnlyCollection<Core.CustomerCampaigns.Contracts.CustomerCampaign>? customerCampaignsPage = await _mediator.Send(
				new Core.CustomerCampaigns.Contracts.GetPage.Query
				{
					PublisherId = publisherId,
					CustomerId = customerId,
					CampaignCodes = new() { campaign.Code }
				}, ct);

			// If the mediator returns no page, customerCampaigns stays null rather than becoming
			// an empty list.
			customerCampaigns = customerCampaignsPage?.Items.ToList();

			customerModel = await _mediator.Send(
				new PublisherBackend.CampaignRetrievement.CustomerCampaigns.Get.Query(
					publisherId,
					customerId,
					DateTime.UtcNow,
					[
						new CampaignInfo
						{
							// Only the main campaign entry carries mechanics with their
							// MaxTracksCount; the spread below adds the print item ids as entries
							// with only an Id.
							Id = campaign.Id, Code = campaign.Code, Mechanics = mechanicsDefinitions.Select(m => new CampaignInfo.MechanicData(m.Id, m.Code, m.Constraints?.MaxTracksCount)).ToList()
						},
						.. campaignIds.Where(id => id != campaign.Id).Select(id => new CampaignInfo { Id = id })
					],
					customerCampaigns),
				ct);
		}

		// Publisher-wide track totals are fetched only when the markup tag holds exactly the
		// string "true".
		JObject markupTags = JObject.Parse(campaign.MarkupTags);
		ResultElement? campaignTrack = null;

		if (markupTags.Value<string>("showMaxParticipationTimesForAllCustomers") == "true")
		{
			IReadOnlyCollection<ResultElement> trackResponse = await _mediator.Send(
				new Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes.Query(
					publisherId,
					new List<string> { campaign.Code }),
				ct);

			// Left null when the track response has no entry for this code.
			campaignTrack = trackResponse.FirstOrDefault(track => track.Campaign.Code == campaign.Code);
		}

		CampaignModel campaignModel = new(campaign, _markupTagsConverter, _imagesDictionaryConverter, _imagesForLocalizationDictionaryConverter, _mechanicConverter);
		// When the campaign has more than one mechanic and the customer has a record for it, the
		// customer's chosen mechanics code picks the mechanic, or the default one when that code
		// is empty. In every other case the default mechanic is used, or null when none is marked
		// default.
		await CheckIfCampaignIsExhaustedAsync(
			campaignModel,
			customerModel.Tracks,
			campaignModel.Mechanics.Count > 1 && customerModel.Campaigns.TryGetValue(campaignModel.Id, out CustomerCampaignModel customerCampaign)
				? string.IsNullOrEmpty(customerCampaign.CampaignMechanicsCode)
					? campaignModel.Mechanics.FirstOrDefault(x => x.IsDefault)
					: campaignModel.Mechanics.FirstOrDefault(x => x.Code == customerCampaign.CampaignMechanicsCode)
				: campaignModel.Mechanics.FirstOrDefault(x => x.IsDefault), ct);

		// Customer campaigns are narrowed to this campaign's code and stay null when no customer
		// id was given.
		return new CampaignResponse(campaignModel, customerModel, customerCampaigns?.Where(cc => cc.CampaignCode == campaign.Code).ToList(), DateTime.UtcNow, campaignTrack);
	}

	/// <summary>
	/// Marks the campaign exhausted when either the customer's finished-track limit or the
	/// all-customers participation limit is reached.
	/// </summary>
	private async Task CheckIfCampaignIsExhaustedAsync(CampaignModel campaign, IReadOnlyDictionary<Guid, TrackModel[]> campaignsTracks, MechanicsDefinitionDto? mechanic, CancellationToken ct)
	{
		var isCampaignExhausted = false;
		var isTracksLimitReached = false;
		var isMaxParticipationTimesReached = false;
		var tracks = await _mediator.Send(new Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes.Query(campaign.PublisherId, new List<string> { campaign.Code }), ct);
		// ToImmutableDictionary throws if the response holds two tracks with the same campaign
		// code.
		var campaignsTracksByCodes = tracks.ToImmutableDictionary(x => x.Campaign.Code);
		var maxTracksCountFromMechanic = mechanic?.Constraints?.MaxTracksCount?.Value;
		var customerTracks = campaignsTracks.GetValueOrDefault(campaign.Id, Array.Empty<TrackModel>());

		// The track limit is checked only when the mechanic sets MaxTracksCount and the customer
		// has tracks or the campaign has group item ids.
		if (maxTracksCountFromMechanic.HasValue && (!customerTracks.Empty() || campaign.CampaignGroupItemIds is not null))
		{
			var finishedTracks = customerTracks.Where(t => !t.IsActive).ToArray();
			// For print campaigns, finished tracks across all group item ids replace the
			// customer's own tracks on the campaign.
			if (campaign.ObjectType == CampaignObjectType.Print)
			{
				finishedTracks = campaignsTracks.Where(x => campaign.CampaignGroupItemIds.Contains(x.Key)).SelectMany(x => x.Value).Where(t => !t.IsActive).ToArray();
			}

			if (finishedTracks.Any())
			{
				// With MaxTracksCount 3, three finished tracks reach the limit and two do not.
				if (finishedTracks.Length >= maxTracksCountFromMechanic)
				{
					isTracksLimitReached = true;
				}
			}
		}

		if (mechanic?.Constraints?.MaxParticipationTimesForAllCustomers != null)
		{
			// A missing track entry or a missing participationTimesForAllCustomers value counts as
			// 0; with a limit of 100, a count of 100 reaches it.
			if ((campaignsTracksByCodes.TryGetValue(campaign.Code, out ResultElement? campaignTrack)
					? campaignTrack?.ValuesBag["participationTimesForAllCustomers"]?.Value<int?>() ?? 0
					: 0) >= mechanic.Constraints.MaxParticipationTimesForAllCustomers)
			{
				isMaxParticipationTimesReached = true;
			}
		}

		if (isTracksLimitReached || isMaxParticipationTimesReached)
		{
			isCampaignExhausted = true;
		}

		// The result is written onto the model, which the caller then passes into
		// CampaignResponse.
		campaign.IsCampaignExhausted = isCampaignExhausted;
	}
}

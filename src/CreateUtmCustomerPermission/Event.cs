/*
 * Grants automatic campaign permissions to a customer who arrives with UTM promo and source
 * values. The handler takes only EventIn and first looks up the codes of active campaigns tied to
 * a source option with exactly that promo and source. It stops if there are none or if the
 * customer already has campaigns with those codes. Otherwise it builds one permission per campaign
 * of the retriever's source option and sends them as a single Command through the mediator. If
 * that send fails with an RPC client error, it publishes EventDelayOut with the same fields; if it
 * succeeds, it deletes two Redis cache keys.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Core.CustomerCampaigns.Contracts;
using Core.CustomerCampaigns.Contracts.CreateRangeForCustomer;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts;
using Core.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PublisherBackend.CustomerManagement.UtmSourcing;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.RedisStorage;

namespace PublisherBackend.CampaignRetrievement.CreateUtmCustomerPermission;

/// <summary>
/// The three records below repeat these fields and differ only by type, so each can be published
/// and handled apart.
/// </summary>
public record Event
(
	string CustomerId,
	UtmOptions UtmOptions,
	Guid PublisherId
) : INotification;

public record EventOut(
	string CustomerId,
	UtmOptions UtmOptions,
	Guid PublisherId
) : Event(CustomerId, UtmOptions, PublisherId);

/// <summary>
/// Published by EventHandler when the platform permission command fails.
/// </summary>
public record EventDelayOut(
    string CustomerId,
    UtmOptions UtmOptions,
    Guid PublisherId
) : Event(CustomerId, UtmOptions, PublisherId);

public record EventIn(
	string CustomerId,
	UtmOptions UtmOptions,
	Guid PublisherId
) : Event(CustomerId, UtmOptions, PublisherId);

public class EventHandler: INotificationHandler<EventIn>
{
	private readonly PublisherBackendDbContext _dbContext;
	private readonly IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> _mechanicsConverter;
	private readonly IMediator _mediator;
	private readonly ILogger<EventHandler> _logger;
	private readonly IRedisDatabaseProvider _redisDatabaseProvider;
	private readonly ICustomerSourceRetriever _sourceRetriever;

	public EventHandler(
		PublisherBackendDbContext dbContext,
		IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> mechanicsConverter,
		IMediator mediator, 
		ILogger<EventHandler> logger,
		IRedisDatabaseProvider redisDatabaseProvider,
		ICustomerSourceRetriever sourceRetriever)
	{
		_dbContext = dbContext;
		_mechanicsConverter = mechanicsConverter;
		_mediator = mediator;
		_logger = logger;
		_redisDatabaseProvider = redisDatabaseProvider;
		_sourceRetriever = sourceRetriever;
	}
	
	public async Task Handle(EventIn notification, CancellationToken cancellationToken)
	{	
		// Matches only options whose promo and source are equal, whose UtmCampaign and
		// UtmSourceReg are null, and whose start and finish bounds enclose now. A null bound
		// counts as open. Only the campaign codes are read.
		var campaignOptionCodes = await _dbContext.CustomerSourceOptionCampaigns
			.AsNoTracking()
			.NotDeleted()
			.Include(x => x.CustomerSourceOption)
			.Include(x => x.Campaign)
			.Where(x => x.PublisherId == notification.PublisherId
				&& x.CustomerSourceOption.DeletedAt == null
				&& x.Campaign.DeletedAt == null
			    && x.CustomerSourceOption.UtmPromo == notification.UtmOptions.Promo
			    && x.CustomerSourceOption.UtmSource == notification.UtmOptions.Source
			    && x.CustomerSourceOption.UtmCampaign == null
			    && x.CustomerSourceOption.UtmSourceReg == null
			    && (x.CustomerSourceOption.StartedAt == null || x.CustomerSourceOption.StartedAt <= DateTime.UtcNow)
			    && (x.CustomerSourceOption.FinishedAt == null || x.CustomerSourceOption.FinishedAt >= DateTime.UtcNow))
			.Select(x => x.Campaign.Code)
			.ToListAsync();

		if (campaignOptionCodes.Empty())
			return;

		// This lists the customer's campaigns with these codes that started up to now. Any result
		// stops the handler, so a customer already holding one of these campaigns gets no new
		// permissions.
		var alreadyExistedPage =
			await _mediator.Send(new Core.CustomerCampaigns.Contracts.GetPage.Query()
			{
				PublisherId = notification.PublisherId,
				CustomerId = notification.CustomerId,
				CampaignCodes = campaignOptionCodes,
				StartedAtTo = DateTimeOffset.UtcNow,
			});

		if (alreadyExistedPage.Items.Any())
			return;

		// The permissions come from this option's campaigns, not from the query above. The codes
		// from that query serve only the existence check.
		var option = await _sourceRetriever.GetForCustomerAndExplicitUtmOptions(
			notification.CustomerId,
			notification.PublisherId,
			notification.UtmOptions);
		
		if (option is null || option.CustomerSourceOptionCampaigns.Empty())
			return;

		var campaignPermissions = new List<CampaignPermission>();
		
		foreach (var optionCampaign in option.CustomerSourceOptionCampaigns)
		{
			// A null Mechanics value is read as an empty JSON array, which gives zero definitions.
			var campaignMechanicsDefinitions = 
				_mechanicsConverter.Deserialize(optionCampaign.Campaign.Mechanics ?? "[]");
			
			// Takes the first definition flagged IsDefault. For example, definitions A,
			// B(default), C(default) give B. The result is null when the list is empty or nothing
			// is flagged.
			var defaultMechanicsDefinitionCode = campaignMechanicsDefinitions.Count == 0
				? null
				: campaignMechanicsDefinitions
					.FirstOrDefault(
						x => x.IsDefault)?.Code;

			// IsDenied gives Denied, anything else gives Granted. Every permission built here is
			// Automatic.
			var status = optionCampaign.IsDenied ? CustomerCampaignPermission.Denied : CustomerCampaignPermission.Granted;

			campaignPermissions.Add(
				new CampaignPermission(
					optionCampaign.Campaign.Code,
					status,
					defaultMechanicsDefinitionCode,
					optionCampaign.PermissionStartedAt,
					PermissionType : PermissionType.Automatic
				));
		}

		var platformRequestBody = new Command(notification.PublisherId, notification.CustomerId, campaignPermissions);
		
		// Only RpcClientException is caught; any other exception escapes without the delayed event
		// or cache removal.
		try
		{
			await _mediator.Send(platformRequestBody);
		}
		catch (Khaos.MediatR.Rpc.Client.RpcClientException ex)
		{
			// The failed body is serialized only for the log message.
			var requestBody = JsonConvert.SerializeObject(platformRequestBody);
			_logger.LogError(
				"Create platform permissions request {Request} executed with status code {StatusCode}, error {Error}",
				requestBody, ex.ResponseMessage.StatusCode, ex.Message);

			// The return below skips cache removal, so the keys are cleared only after a
			// successful send.
			await _mediator.Publish(new EventDelayOut(notification.CustomerId, notification.UtmOptions,
				notification.PublisherId));

			return;
		}
		
		// Drops the customer's campaign data key and the permission key built from the UTM
		// options; both keys also include the publisher.
		var cache = _redisDatabaseProvider.GetDatabase();
		
		cache.KeyDelete(
			CacheKeys.CustomerCampaignsData(notification.CustomerId, notification.PublisherId));
        
        cache.KeyDelete(CacheKeys.CustomerCampaignPermission(notification.CustomerId,
            notification.UtmOptions, notification.PublisherId));
    }
}

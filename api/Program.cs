/*
 * Configures and runs the web API. It registers the PostgreSQL context, a Redis provider, the
 * MediatR handlers of two assemblies, and the campaign, tab, permission and acceptance services.
 * It then builds the app and makes sure the database exists. One middleware turns three exception
 * types, thrown anywhere below it, into HTTP responses. Each endpoint only binds route, query or
 * body values, resolves one service per request and returns that service's task, so the rules live
 * in the services and MediatR handlers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Exceptions;
using Core.Locking.Abstractions;
using Core.RedisStorage;
using Core.Serialization;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.CampaignRetrievement;
using PublisherBackend.CampaignRetrievement.CampaignAcceptance;
using PublisherBackend.CampaignRetrievement.Campaigns;
using PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;
using PublisherBackend.CampaignRetrievement.Campaigns.Options;
using PublisherBackend.CampaignRetrievement.CreateUtmCustomerPermission;
using PublisherBackend.CampaignRetrievement.Tabs;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.CampaignPermissioning;
using PublisherBackend.CustomerManagement.UtmSourcing;
using PublisherBackend.Storage;
using Stubs.Services;
using ScenariosQuery = PublisherBackend.CampaignRetrievement.Contracts.Campaigns.GetPageFromScenarios.Query;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var configuration = builder.Configuration;

// AddDbContext registers the context as scoped, so each request gets its own context. Startup code
// outside a request has to open a scope to reach it, as done further down.
services.AddDbContext<PublisherBackendDbContext>(x => x.UseNpgsql(configuration.GetConnectionString("PublisherBackend")));
// One provider instance serves the whole app. The `!` only silences the compiler, so a missing
// "Redis" connection string is not caught at this line.
services.AddSingleton<IRedisDatabaseProvider>(new RedisDatabaseProvider(configuration.GetConnectionString("Redis")!));
// This is an open generic registration: asking for IJsonObjectConverter<T> for any T yields
// NewtonsoftJsonObjectConverter<T> for that same T.
services.AddSingleton(typeof(IJsonObjectConverter<>), typeof(NewtonsoftJsonObjectConverter<>));
services.AddSingleton<IConfigHubClient, SettingsConfigHubClient>();
// The data file path is read from configuration and combined with the content root. If the key is
// absent, the empty string makes Path.Combine return the content root itself. The store is loaded
// once, here at startup, and then shared as a singleton.
services.AddSingleton(StandInStore.Load(Path.Combine(builder.Environment.ContentRootPath, configuration["StandIns:DataFile"] ?? "")));
// Handlers are found by scanning two assemblies: the one containing AssemblyMarker and the one
// containing StandInStore. A handler in any other assembly is not registered.
services.AddMediatR(x => x.RegisterServicesFromAssemblies(typeof(AssemblyMarker).Assembly, typeof(StandInStore).Assembly));
// EventOut notifications get MessageBus<EventOut, EventIn> as a handler. It is transient, so each
// publish resolves a fresh instance.
services.AddTransient<INotificationHandler<EventOut>, MessageBus<EventOut, EventIn>>();
// Both option types bind to configuration sections named exactly after the type, so renaming
// either class changes which section is read.
services.Configure<CampaignMaxTime>(configuration.GetSection(nameof(CampaignMaxTime)));
services.Configure<CampaignRetriever>(configuration.GetSection(nameof(CampaignRetriever)));

services.AddScoped<ICustomerSourceRetriever, CustomerSourceRetriever>();
services.AddScoped<ICampaignPermissionFilter, CampaignPermissionFilter>();
services.AddScoped<ITabsRetriever, TabsRetriever>();
services.AddScoped<INewCampaignRetriever, NewCampaignRetriever>();
// The concrete class is registered so the legacy page endpoint can ask for it by type. The next
// line makes ICampaignRetriever resolve to that same scoped instance, so within one request both
// names share one object.
services.AddScoped<OldCampaignRetriever>();
services.AddScoped<ICampaignRetriever>(x => x.GetRequiredService<OldCampaignRetriever>());
services.AddScoped<ICampaignAcceptor, CampaignAcceptor>();
services.AddScoped<IPlatformCampaignAcceptorClient, PlatformCampaignAcceptorClient>();
// This named client's primary handler is a PlatformApiHandler built over the shared store. Its
// requests pass through that handler rather than the default socket handler.
services.AddHttpClient(nameof(PlatformCampaignAcceptorClient))
    .ConfigurePrimaryHttpMessageHandler(x => new PlatformApiHandler(x.GetRequiredService<StandInStore>()));
// Minimal API bodies use System.Text.Json. This converter lets Newtonsoft JObject members be read
// and written as the JSON they hold, instead of going through System.Text.Json's default handling
// of the type.
services.ConfigureHttpJsonOptions(x => x.SerializerOptions.Converters.Add(new JObjectConverter()));

var app = builder.Build();

// A scope is needed because the context is scoped. EnsureCreated builds the database and tables
// only when the database does not exist yet; an existing database is left as it is, with no schema
// update.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>().Database.EnsureCreated();

// Registered before the endpoints, so it wraps every endpoint call. Any exception other than the
// three caught here propagates unchanged.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (NotFoundException)
    {
        // Only the status code is set, so a 404 goes out with an empty body.
        context.Response.StatusCode = StatusCodes.Status404NotFound;
    }
    catch (ValidationException e)
    {
        // FluentValidation errors are grouped by property name into message arrays and written as
        // a 400 validation problem. For example, two errors on "Page" and one on "CustomerId"
        // become {"Page":[m1,m2],"CustomerId":[m3]}.
        await Results.ValidationProblem(e.Errors.GroupBy(x => x.PropertyName)
            .ToDictionary(x => x.Key, x => x.Select(f => f.ErrorMessage).ToArray())).ExecuteAsync(context);
    }
    catch (LockNotAcquiredException)
    {
        // A lock that could not be taken is reported as 423 Locked with no body.
        context.Response.StatusCode = StatusCodes.Status423Locked;
    }
});

// customerId, campaignCode and tabCode are optional query values. The `!` on customerId only
// silences the compiler, so a request without it passes null into GetTabsRequest.CustomerId.
app.MapGet("/publishers/{publisherId:guid}/tabs",
    (Guid publisherId, string? customerId, string? campaignCode, string? tabCode, ITabsRetriever tabs, CancellationToken ct) =>
        tabs.GetAsync(new GetTabsRequest { CustomerId = customerId!, CampaignCode = campaignCode, TabCode = tabCode }, publisherId, ct));

// The query is bound from the JSON body and dispatched through MediatR to whichever registered
// handler accepts this request type.
app.MapPost("/campaigns/page", (PublisherBackend.CampaignRetrievement.Campaigns.GetPage.Query query, IMediator mediator, CancellationToken ct) =>
    mediator.Send(query, ct));
// The route has no publisher segment here, so the publisher id comes from the body's PublisherId
// property.
app.MapPost("/campaigns/page-from-scenarios", (ScenariosQuery query, IMediator mediator, CancellationToken ct) =>
    mediator.Send(query, ct));

// Looks a campaign up by its code through the newer retriever. customerId is optional and passes
// through as null when absent.
app.MapGet("/publishers/{publisherId:guid}/campaigns/{code}",
    (Guid publisherId, string code, string? customerId, INewCampaignRetriever retriever, CancellationToken ct) =>
        retriever.GetAsync(new GetCampaignByCodeRequest(code, customerId!), publisherId, ct));
// Same lookup as the code route, but keyed by the campaign's Guid. The :guid constraint makes a
// non-Guid id fail to match this route.
app.MapGet("/publishers/{publisherId:guid}/campaigns/by-id/{id:guid}",
    (Guid publisherId, Guid id, string? customerId, INewCampaignRetriever retriever, CancellationToken ct) =>
        retriever.GetAsync(new GetCampaignByIdRequest(id, customerId!), publisherId, ct));
// Returns the publisher's overview with no customer context.
app.MapGet("/publishers/{publisherId:guid}/campaigns-overview",
    (Guid publisherId, INewCampaignRetriever retriever, CancellationToken ct) => retriever.GetOverviewAsync(publisherId, ct));

// The page request comes from the body, and the concrete OldCampaignRetriever is resolved directly
// rather than through ICampaignRetriever.
app.MapPost("/publishers/{publisherId:guid}/legacy/campaigns/page",
    (Guid publisherId, GetCampaignsPageRequest request, OldCampaignRetriever retriever, CancellationToken ct) =>
        retriever.Get(request, publisherId, ct));
// ICampaignRetriever resolves to the same OldCampaignRetriever registered above, so the legacy
// single-campaign routes and the legacy page route share one implementation.
app.MapGet("/publishers/{publisherId:guid}/legacy/campaigns/{code}",
    (Guid publisherId, string code, string? customerId, ICampaignRetriever retriever, CancellationToken ct) =>
        retriever.Get(new GetCampaignByCodeRequest(code, customerId!), publisherId, ct));
app.MapGet("/publishers/{publisherId:guid}/legacy/campaigns/by-id/{id:guid}",
    (Guid publisherId, Guid id, string? customerId, ICampaignRetriever retriever, CancellationToken ct) =>
        retriever.Get(new GetCampaignByIdRequest(id, customerId!), publisherId, ct));

// The four endpoints below share this prefix, and each takes publisherId and customerId from it.
// POST accepts and DELETE declines, by campaign code or by id. None of them takes a
// CancellationToken.
var accepts = app.MapGroup("/publishers/{publisherId:guid}/customers/{customerId}/campaign-accepts");
accepts.MapPost("/{code}", (Guid publisherId, string customerId, string code, ICampaignAcceptor acceptor) =>
    acceptor.Accept(publisherId, customerId, code));
accepts.MapDelete("/{code}", (Guid publisherId, string customerId, string code, ICampaignAcceptor acceptor) =>
    acceptor.Decline(publisherId, customerId, code));
accepts.MapPost("/by-id/{id:guid}", (Guid publisherId, string customerId, Guid id, ICampaignAcceptor acceptor) =>
    acceptor.Accept(publisherId, customerId, id));
accepts.MapDelete("/by-id/{id:guid}", (Guid publisherId, string customerId, Guid id, ICampaignAcceptor acceptor) =>
    acceptor.Decline(publisherId, customerId, id));

app.Run();

public partial class Program;

/// <summary>Writes the module's JObject members (markup tags) as the JSON they hold.</summary>
internal sealed class JObjectConverter : JsonConverter<JObject>
{
    /// <summary>
    /// The current JSON value is parsed into a JsonDocument and its raw text is re-parsed by
    /// Newtonsoft. JObject.Parse throws if that value is not an object, for example an array.
    /// </summary>
    public override JObject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        JObject.Parse(JsonDocument.ParseValue(ref reader).RootElement.GetRawText());

    /// <summary>
    /// The JObject's compact text is written as a raw value, so it is not re-encoded. WriteRawValue
    /// still validates that the text is well-formed JSON.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, JObject value, JsonSerializerOptions options) =>
        writer.WriteRawValue(value.ToString(Newtonsoft.Json.Formatting.None));
}

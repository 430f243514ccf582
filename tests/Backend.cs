/*
 * Hosts the program under test and gives the tests their tools. Seed and InScope work through a
 * fresh DI scope, and Get and Post call the API through one shared HttpClient and parse the JSON
 * answer. Grant, AddTrack and SetParticipations add rows to the StandInStore that the host's
 * outside-service handlers read, and NewCampaign and Mechanics build database rows with defaults
 * that make a campaign running and open to all. Every write to the store takes the store's lock,
 * as its handlers do.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes;
using Core.CustomerCampaigns.Contracts;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Platform.Campaign.Management.Contracts.TracksForPublisher;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Stubs.Services;

// Both hosts make the schema at start: one at a time, so a new database is made once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PublisherBackend.Tests;

using Campaign = PublisherBackend.Storage.Models.Campaign;

/// <summary>
/// The program from api/, started once for all tests on the PostgreSQL and Redis of the settings.
/// Every test seeds under a publisher id of its own, so no test needs a clean-up.
/// </summary>
public class Backend : WebApplicationFactory<Program>
{
    /// <summary>
    /// Two stages with goals of 100 and 200; CampaignPageTests expects a track at 150 to be 50
    /// short of the second goal.
    /// </summary>
    public const string TwoStages = """[{"Goal":100,"Reward":10},{"Goal":200,"Reward":20}]""";

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration(x => x.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:PublisherBackend"] = "Host=localhost;Database=publisher_backend_tests;Username=postgres;Password=postgres",
        }));

    /// <summary>
    /// Created on the first call and reused, so all tests on one host share one client.
    /// </summary>
    public HttpClient Http => _http ??= CreateClient();
    private HttpClient? _http;

    /// <summary>
    /// Resolved from the host's container, which is where the handlers get it too; callers lock it
    /// before any change.
    /// </summary>
    public StandInStore Store => Services.GetRequiredService<StandInStore>();

    /// <summary>
    /// Adds every entity to one new context and saves them in a single SaveChanges. Objects
    /// reachable through navigations, such as an option's campaigns, are inserted with them.
    /// </summary>
    public async Task Seed(params object[] entities)
    {
        using var scope = Services.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>();
        dbContext.AddRange(entities);
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Scoped services such as ICampaignAcceptor or the DbContext need a scope. The scope is
    /// disposed only after the action's task completes, so the action must finish its work before
    /// it returns.
    /// </summary>
    public async Task InScope(Func<IServiceProvider, Task> action)
    {
        using var scope = Services.CreateScope();
        await action(scope.ServiceProvider);
    }

    public async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Throws on any non-2xx status, so tests that expect an error use Http directly and read
    /// StatusCode.
    /// </summary>
    public async Task<JsonNode> Get(string url)
    {
        var response = await Http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public async Task<JsonNode> Post(string url, object body)
    {
        var response = await Http.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// Reads the code of each item in page order; a page without an items array throws.
    /// </summary>
    public static string[] Codes(JsonNode page) => page["items"]!.AsArray().Select(x => (string)x!["code"]!).ToArray();

    /// <summary>
    /// Builds a one-element mechanics array. Stages and constraints are pasted in raw, so they must
    /// be valid JSON, and a fresh Id is used unless one is given.
    /// </summary>
    public static string Mechanics(string code = "main", string constraints = "{}", string goalType = "Amount",
        string stages = TwoStages, Guid? id = null) =>
        $$"""[{"Id":"{{id ?? Guid.NewGuid()}}","Code":"{{code}}","IsDefault":true,"StageGoalType":"{{goalType}}","Stages":{{stages}},"Constraints":{{constraints}}}]""";

    public static Campaign NewCampaign(Guid publisherId, string code, Action<Campaign>? change = null)
    {
        var campaign = new Campaign
        {
            Id = Guid.NewGuid(),
            PublisherId = publisherId,
            Code = code,
            Name = code,
            IsAvailableForAll = true,
            StartedAt = DateTime.UtcNow.AddDays(-1),
            Tags = [],
            Mechanics = Mechanics(),
        };
        // Runs after the defaults are set, so a test's change overrides any of them.
        change?.Invoke(campaign);
        return campaign;
    }

    public async Task<CustomerSourceOption> SeedUtmOption(Guid publisherId, string promo, string source)
    {
        // The campaign is closed to all, so only the option's link can let a customer see it.
        var campaign = NewCampaign(publisherId, "closed", x => x.IsAvailableForAll = false);
        var option = new CustomerSourceOption
        {
            Id = Guid.NewGuid(), PublisherId = publisherId, UtmPromo = promo, UtmSource = source,
            CustomerSourceOptionCampaigns = [new() { Id = Guid.NewGuid(), PublisherId = publisherId, Campaign = campaign }],
        };
        await Seed(campaign, option);
        return option;
    }

    /// <summary>
    /// Writes a permission straight into the store with CreatedAt equal to StartedAt, so a test can
    /// place the start in the past or in the future.
    /// </summary>
    public void Grant(Guid publisherId, string customerId, string code, CustomerCampaignPermission permission,
        DateTimeOffset startedAt, Guid? mechanicsId = null)
    {
        lock (Store)
            Store.CustomerCampaigns.Add(new(publisherId, customerId, new CustomerCampaign
            {
                Id = Guid.NewGuid(), CampaignCode = code, Permission = permission, StartedAt = startedAt,
                CreatedAt = startedAt, CampaignMechanicsId = mechanicsId,
            }));
    }

    public void AddTrack(Guid publisherId, string customerId, Campaign campaign, Action<Track>? change = null)
    {
        var track = new Track
        {
            Id = Guid.NewGuid(), CustomerId = customerId, Campaign = new(campaign.Id, campaign.Code),
            CampaignMechanics = new("main"), IsActive = true, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
        };
        change?.Invoke(track);
        lock (Store)
            Store.Tracks.Add(new(publisherId, null, track));
    }

    public void SetParticipations(Guid publisherId, string code, int participations)
    {
        // CampaignRetrieverService matches these rows by publisher and campaign code only, so no
        // customer is set. The count goes in as the JSON field participationTimesForAllCustomers.
        lock (Store)
            Store.CampaignTracks.Add(new(publisherId, null, new ResultElement(new global::Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes.CampaignRef(code),
                new JObject { ["participationTimesForAllCustomers"] = participations })));
    }
}

[CollectionDefinition(nameof(Backend))]
public sealed class BackendCollection : ICollectionFixture<Backend>;

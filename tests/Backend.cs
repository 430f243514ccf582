using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Stubs.Services;

namespace PublisherBackend.Tests;

using Campaign = PublisherBackend.Storage.Models.Campaign;

/// <summary>
/// The program from api/, started once for all tests on the PostgreSQL and Redis of the settings.
/// Every test seeds under a publisher id of its own, so no test needs a clean-up.
/// </summary>
public sealed class Backend : WebApplicationFactory<Program>
{
    public HttpClient Http => _http ??= CreateClient();
    private HttpClient? _http;

    public StandInStore Store => Services.GetRequiredService<StandInStore>();

    public async Task Seed(params object[] entities)
    {
        using var scope = Services.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>();
        dbContext.AddRange(entities);
        await dbContext.SaveChangesAsync();
    }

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
            Mechanics = """[{"Id":"5f0c0a38-8f3e-4a36-9d55-3c1e7d1e0001","Code":"main","IsDefault":true,"Stages":[{"Goal":100,"Reward":10}]}]""",
        };
        change?.Invoke(campaign);
        return campaign;
    }
}

[CollectionDefinition(nameof(Backend))]
public sealed class BackendCollection : ICollectionFixture<Backend>;

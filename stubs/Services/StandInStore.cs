// The in-memory data of the outside services' stand-ins, seeded at start from the JSON file that
// the settings name (a missing file means empty data). Handlers lock the store while they use it.
using Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes;
using Campaign.Retriever.Contracts.Chains.GetCurrentChainsForCampaigns;
using Core.CustomerCampaigns.Contracts;
using Newtonsoft.Json;
using Platform.Campaign.Management.Contracts.TracksForPublisher;

namespace Stubs.Services;

public sealed record Owned<T>(Guid PublisherId, string? CustomerId, T Item);

public sealed record PlatformCampaign(string Code, DateTime? FinishedAt, int? AcceptsLimit);

public sealed class PlatformAccept
{
    public Guid Id { get; set; }
    public string CustomerId { get; set; } = null!;
    public string CampaignCode { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public bool IsActive { get; set; }
}

public sealed class StandInStore
{
    public List<Owned<CustomerCampaign>> CustomerCampaigns { get; init; } = [];
    public List<Owned<Guid>> CustomerTags { get; init; } = [];
    public List<Owned<Track>> Tracks { get; init; } = [];
    public List<Owned<ResultElement>> CampaignTracks { get; init; } = [];
    public List<Owned<Chain>> Chains { get; init; } = [];
    public List<PlatformCampaign> PlatformCampaigns { get; init; } = [];
    public List<PlatformAccept> PlatformAccepts { get; init; } = [];

    public static StandInStore Load(string? path) =>
        File.Exists(path) ? JsonConvert.DeserializeObject<StandInStore>(File.ReadAllText(path)) ?? new() : new();
}

/*
 * Holds one customer's data in Guid-keyed dictionaries: tracks, campaigns, acceptance times,
 * artifacts and an integer per profile. Json.NET builds it through the marked constructor, and the
 * private constructor backs Empty.
 */
using Newtonsoft.Json;

namespace PublisherBackend.CampaignRetrievement.Campaigns.Models;

public sealed class CustomerModel
{
    private CustomerModel()
    {
    }

    /// <summary>
    /// The attribute makes Json.NET call this constructor, which fills the getter-only properties
    /// from the JSON.
    /// </summary>
    [JsonConstructor]
    public CustomerModel(
        IReadOnlyDictionary<Guid, TrackModel[]> tracks,
        IReadOnlyDictionary<Guid, CustomerCampaignModel> campaigns,
        IReadOnlyDictionary<Guid, DateTime> campaignAccepts,
        IReadOnlyDictionary<Guid, CampaignArtifact[]> artifacts,
        IReadOnlyDictionary<Guid, int> profiles
    )
    {
        Tracks = tracks;
        Campaigns = campaigns;
        CampaignAccepts = campaignAccepts;
        Artifacts = artifacts;
        Profiles = profiles;
    }

    /// <summary>
    /// This is one shared instance, and each of its properties keeps its default empty dictionary.
    /// </summary>
    public static readonly CustomerModel Empty = new();

    public IReadOnlyDictionary<Guid, TrackModel[]> Tracks { get; } = new Dictionary<Guid, TrackModel[]>();
    public IReadOnlyDictionary<Guid, CustomerCampaignModel> Campaigns { get; } = new Dictionary<Guid, CustomerCampaignModel>();
    public IReadOnlyDictionary<Guid, DateTime> CampaignAccepts { get; } = new Dictionary<Guid, DateTime>();
    public IReadOnlyDictionary<Guid, CampaignArtifact[]> Artifacts { get; } = new Dictionary<Guid, CampaignArtifact[]>();
    public IReadOnlyDictionary<Guid, int> Profiles { get; } = new Dictionary<Guid, int>();
}

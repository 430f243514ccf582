/*
 * Immutable record types that carry a campaign's configuration and a customer's progress figures,
 * with no behaviour of their own. Records compare by value, but their array and collection members
 * compare by reference.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.CampaignRetrievement.Campaigns.Models;

public sealed record CampaignModel
{
    /// <summary>
    /// `required` makes every object initializer set Id, while the other members may be left at
    /// their defaults.
    /// </summary>
    public required Guid Id { get; init; }
    public string? Code { get; init; }
    public bool? IsAvailableForAll { get; init; }
    public string? Name { get; init; }
    public string? ProductsTitle { get; init; }
    public string? ProductsDescription { get; init; }
    public string Description { get; init; }
    public uint SortOrder { get; init; }
    public CampaignObjectType ObjectType { get; init; }
    public DateTime? StartedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
    public JObject? MarkupTags { get; init; }
    public string? Currency { get; init; }
    public Guid? AcceptGroupId { get; init; }

    public Dictionary<string, CampaignImage>? Images { get; init; }
    public IReadOnlyCollection<MechanicsDefinition>? Mechanics { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers that omit Tags can still enumerate it without a null
    /// check.
    /// </summary>
    public string[] Tags { get; init; } = [];
    public IReadOnlyCollection<AdditionalCampaignValidator>? AdditionalValidators { get; init; }

    public int Weight { get; init; }

    public bool IsTrackActive { get; init; }
    public Guid PublisherId { get; init; }
}

/// <summary>
/// Progress and CashbackReward hold one customer's figures, while the third member holds one value
/// shared by all customers.
/// </summary>
public sealed record CustomerCampaignBars(ValueForCustomer Progress, ValueForCustomer CashbackReward, ValueForAll MaxParticipationTimesForAllCustomers);
/// <summary>
/// Maximum is nullable, but the current customer's value must always be given.
/// </summary>
public sealed record ValueForCustomer(decimal? Maximum, decimal ValueForCurrentCustomer);
public sealed record ValueForAll(decimal? Maximum, decimal Value);
public sealed record CustomerCampaignModel(Guid CampaignId, DateTime CreatedAt, string CampaignMechanicsCode);

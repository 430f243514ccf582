/*
 * EF Core entity for a publisher's campaign, soft-deleted through DeletedAt. Several values are
 * kept as text columns, and a link table lets a group campaign list other campaigns as its items.
 */
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.Storage.Models.Tag;

namespace PublisherBackend.Storage.Models;

public class Campaign : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string? ProductsTitle { get; set; }
    public string? ProductsDescription { get; set; }
    public CampaignType Type { get; set; }
    public CampaignObjectType ObjectType { get; set; }
    /// <summary>
    /// CampaignPermissionFilter treats only true as open to all. For null and false, a campaign is
    /// shown only to customers granted it.
    /// </summary>
    public bool? IsAvailableForAll { get; set; }
    public uint SortOrder { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Defaults to "{}", an empty JSON object, so a new campaign never holds null markup.
    /// </summary>
    public string MarkupTags { get; set; } = "{}";
    public string? Mechanics { get; set; }
    public string? Images { get; set; }
    public string? ImagesForLocalization { get; set; }
    public string? Currency { get; set; }
    public Guid? AcceptGroupId { get; set; }
    /// <summary>
    /// Npgsql maps a string array to a PostgreSQL text array; null and an empty array stay
    /// distinct.
    /// </summary>
    public string[]? Tags { get; set; }
    public AdditionalCampaignValidator[] AdditionalValidators { get; set; } = [];
    public int? MaxNumberOfParticipations { get; set; }
    public int? MaxReward { get; set; }
    public bool? HideIfPromoExhausted { get; set; }
    /// <summary>
    /// These rows are the campaign's items when it acts as a group. The context links them by
    /// CampaignId, and each row points to its member through CampaignItemId.
    /// </summary>
    public List<CampaignGroupItem>? CampaignItems { get; set; }
    public List<CampaignCustomerTag> CampaignCustomerTags { get; set; } = [];
}

/// <summary>
/// One row per group membership; deleting a row softly removes a member without touching either
/// campaign.
/// </summary>
public class CampaignGroupItem : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public Guid CampaignItemId { get; set; }
    public Campaign CampaignItem { get; set; } = null!;
    public DateTime? DeletedAt { get; set; }
}

/*
 * EF Core entities for a UTM source option and its campaign links. Each link grants or denies one
 * campaign, and both entities are soft-deletable. CustomerSourceRetriever matches options by promo
 * and source within the StartedAt to FinishedAt window, where a null end is open.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

public class CustomerSourceOption : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string? UtmPromo { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmCampaign { get; set; }
    public string? UtmSourceReg { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public List<CustomerSourceOptionCampaign> CustomerSourceOptionCampaigns { get; set; } = [];
}

public class CustomerSourceOptionCampaign : ISoftDeletable
{
    public Guid Id { get; set; }
    /// <summary>
    /// The link carries its own publisher id, and the retriever filters links by it as well as
    /// through the parent option.
    /// </summary>
    public Guid PublisherId { get; set; }
    public Guid CustomerSourceOptionId { get; set; }
    public CustomerSourceOption CustomerSourceOption { get; set; } = null!;
    public Guid CampaignId { get; set; }
    public Campaign Campaign { get; set; } = null!;
    /// <summary>
    /// In CampaignPermissionFilter, true puts the campaign's code in the denied set and false puts
    /// it in the allowed set.
    /// </summary>
    public bool IsDenied { get; set; }
    public DateTime? PermissionStartedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/*
 * EF Core entities for per-customer, per-campaign records keyed by publisher, customer id and
 * campaign id: accept records with a validity window, additional reward artifacts, and weighted
 * profiles. Only CustomerCampaignAccept is soft-deletable.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

public class CustomerCampaignAccept : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = null!;
    public Guid CampaignId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Unlike the campaign's own dates, both window ends are required, so every accept record has a
    /// closed interval.
    /// </summary>
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class CustomerAdditionalReward
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = null!;
    public Guid CampaignId { get; set; }
    /// <summary>
    /// The artifact's id may be missing, but its name and value are always required strings.
    /// </summary>
    public Guid? ArtifactId { get; set; }
    public string ArtifactName { get; set; } = null!;
    public string ArtifactValue { get; set; } = null!;
    public bool IsDepleted { get; set; }
}

/// <summary>
/// A profile gives one customer an integer weight for one campaign.
/// </summary>
public class CustomerProfile
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = null!;
    public Guid CampaignId { get; set; }
    public int Weight { get; set; }
}

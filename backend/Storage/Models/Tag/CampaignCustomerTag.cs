/*
 * Links a campaign to a customer tag with a type string. The class has DeletedAt but does not
 * implement ISoftDeletable, so the NotDeleted extension cannot be applied to it.
 */
namespace PublisherBackend.Storage.Models.Tag;

public class CampaignCustomerTag
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public Guid TagId { get; set; }
    /// <summary>"Allowed" or "Disallowed".</summary>
    public string Type { get; set; } = null!;
    public DateTime? DeletedAt { get; set; }
}

/*
 * Soft-deletable EF Core entity for a publisher's campaign tab: a code, a display name, a list of
 * tags, an active flag and a sort position.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

public class CampaignTab : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    /// <summary>
    /// Defaults to an empty array, so a tab without tags never holds null here.
    /// </summary>
    public string[] Tags { get; set; } = [];
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public DateTime? DeletedAt { get; set; }
}

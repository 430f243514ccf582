/*
 * EF Core entities that tie customers to segments and segments to campaigns. SegmentCampaign is
 * the only soft-deletable one and carries an integer Permission.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

public class Segment
{
    public Guid Id { get; set; }
    /// <summary>
    /// The list is empty until EF Core loads it, for example through Include; it is never null by
    /// default.
    /// </summary>
    public List<CustomerSegment> CustomerSegments { get; set; } = [];
}

public class CustomerSegment
{
    public Guid Id { get; set; }
    public Guid SegmentId { get; set; }
    /// <summary>
    /// A customer is identified by a string id, the same form used throughout the customer records.
    /// </summary>
    public string CustomerId { get; set; } = null!;
}

public class SegmentCampaign : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public Guid CampaignId { get; set; }
    public Guid SegmentId { get; set; }
    public Segment Segment { get; set; } = null!;
    /// <summary>1 grants the campaign to the segment's customers.</summary>
    public int Permission { get; set; }
    public DateTime? DeletedAt { get; set; }
}

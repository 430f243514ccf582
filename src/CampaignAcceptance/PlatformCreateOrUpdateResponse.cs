/*
 * The platform's accept result: its Id keys the local accept row, and its start and finish times
 * are copied onto that row.
 */
using System;

namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class PlatformCreateOrUpdateResponse
    {
        public Guid Id { get; set; }
        public string CustomerId { get; set; } = null!;
        public string CampaignCode { get; set; } = null!;
        public DateTime CreatedAt { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
    }
}

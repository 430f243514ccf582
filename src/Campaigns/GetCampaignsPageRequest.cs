/*
 * Paged campaign query with optional search, customer, UTM, tag and local-time filters. Page sizes
 * are bounded from 10 to 100 with a default of 100, declared through explicit IPageableRequest
 * members so they stay off the record's public surface.
 */
using System;
using Core.Contracts;
using PublisherBackend.CustomerManagement.Contracts;

namespace PublisherBackend.CampaignRetrievement.Campaigns
{
    public record GetCampaignsPageRequest : RequestBase, IPageableRequest
    {
        public uint Page { get; set; }
        public uint PageCount { get; set; }

        uint IPageableRequest.MinPageCount => 10;
        uint IPageableRequest.MaxPageCount => 100;
        uint IPageableRequest.DefaultPageCount => 100;

        public string? Search { get; set; }
        public string? CustomerId { get; set; }
        public UtmOptions? UtmOptions { get; set; }
        public string? Tag { get; set; }
        public DateTime? LocalDateTime { get; set; }
    }
}

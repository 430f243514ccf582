/*
 * Contract for fetching a publisher's tabs as a read-only collection of TabResponse, with optional
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PublisherBackend.CampaignRetrievement.Tabs
{
    public interface ITabsRetriever
    {
        Task<IReadOnlyCollection<TabResponse>> GetAsync(GetTabsRequest request, Guid publisherId, CancellationToken ct = default);
    }
}

/*
 * Contract for fetching a single campaign for a publisher by code or by id, each returning a
 * nullable CampaignResponse and taking an optional cancellation token.
 */
using Platform.Campaign.Management.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PublisherBackend.CampaignRetrievement.Campaigns
{
    public interface ICampaignRetriever
    {
        Task<CampaignResponse?> Get(GetCampaignByCodeRequest request, Guid publisherId, CancellationToken ct = default);

        Task<CampaignResponse?> Get(GetCampaignByIdRequest request, Guid publisherId, CancellationToken ct = default);
    }
}

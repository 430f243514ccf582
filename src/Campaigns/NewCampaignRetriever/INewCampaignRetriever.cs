/*
 * Contract for loading one campaign by code or by id with a nullable result, plus an array of
 * overviews of a publisher's campaigns, with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever
{
    public interface INewCampaignRetriever
    {
        Task<CampaignResponse?> GetAsync(GetCampaignByCodeRequest request, Guid publisherId, CancellationToken ct = default);
        Task<CampaignResponse?> GetAsync(GetCampaignByIdRequest request, Guid publisherId, CancellationToken ct = default);

        Task<CampaignOverview[]> GetOverviewAsync(Guid publisherId, CancellationToken ct);
    }
}

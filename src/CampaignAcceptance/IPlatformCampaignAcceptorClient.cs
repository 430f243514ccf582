/*
 * Client contract for the platform's accept and decline calls, both keyed by publisher, customer
 * and campaign code.
 */
using System;
using System.Threading.Tasks;

namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public interface IPlatformCampaignAcceptorClient
    {
        Task<PlatformCreateOrUpdateResponse> AcceptCampaign(Guid publisherId, string customerId, string campaignCode);
        Task DeclineCampaign(Guid publisherId, string customerId, string campaignCode);
    }
}

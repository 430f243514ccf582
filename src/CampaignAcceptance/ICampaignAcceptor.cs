/*
 * Contract for accepting or declining a customer's campaign, addressed either by campaign code or
 * by campaign id, with the publisher id passed through to the platform call.
 */
using System;
using System.Threading.Tasks;
using PublisherBackend.CampaignRetrievement.CampaignAcceptance;

namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public interface ICampaignAcceptor
    {
        Task Accept(Guid publisherId, string customerId, string campaignCode);
        Task Decline(Guid publisherId, string customerId, string campaignCode);

        Task Accept(Guid publisherId, string customerId, Guid campaignId);
        Task Decline(Guid publisherId, string customerId, Guid campaignId);
    }
}

/*
 * MediatR request for a page of CampaignResponse items, declaring page sizes of 10 to 100, default
 * 100, through explicit IPageableRequest members.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;

namespace PublisherBackend.CampaignRetrievement.Campaigns.GetPage
{
    public record Query : GetCampaignsPageRequest, IRequest<IPageableReadOnlyCollection<NewCampaignRetriever.CampaignResponse>>, IPageableRequest
    {
        public Guid PublisherId { get; set; }

        uint IPageableRequest.MinPageCount => 10;
        uint IPageableRequest.MaxPageCount => 100;
        uint IPageableRequest.DefaultPageCount => 100;
    }
}

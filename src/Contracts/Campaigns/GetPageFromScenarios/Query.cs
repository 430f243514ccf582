/*
 * MediatR request for a campaigns page built from scenarios: the shared page request plus a
 * publisher id, answered with a pageable collection of ResultElement.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.CampaignRetrievement.Campaigns;

namespace PublisherBackend.CampaignRetrievement.Contracts.Campaigns.GetPageFromScenarios;

public sealed record Query : GetCampaignsPageRequest, IRequest<IPageableReadOnlyCollection<ResultElement>>
{
    public Guid PublisherId { get; set; }
}

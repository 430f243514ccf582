/*
 * Answers a scenario-page campaign query by copying its filters and paging values, one for one,
 * into a GetPage query. It sends that query through the mediator, then copies each returned item
 * into this query's own result type. The inner total count is passed through unchanged, so the
 * paging figures match the underlying query.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.CampaignRetrievement.Contracts.Campaigns.GetPageFromScenarios;
using QueryByGetPage = PublisherBackend.CampaignRetrievement.Campaigns.GetPage.Query;

namespace PublisherBackend.CampaignRetrievement.Campaigns.GetPageFromScenarios;

public class QueryHandler : IRequestHandler<Query, IPageableReadOnlyCollection<ResultElement>>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<IPageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken ct)
    {
        var getPageQuery = new QueryByGetPage
        {
            Search = request.Search,
            CustomerId = request.CustomerId,
            UtmOptions = request.UtmOptions,
            Tag = request.Tag,
            LocalDateTime = request.LocalDateTime,
            PublisherId = request.PublisherId,
            CampaignCode = request.CampaignCode,
            TabCode = request.TabCode,
            Page = request.Page,
            PageCount = request.PageCount,
        };
        // The cancellation token is passed on, so cancelling this request also cancels the inner
        // query.
        var campaignsResponses = await _mediator.Send(getPageQuery, ct);
        // Each inner item is copied field by field. A field added to both item types must also be
        // added here, or it stays at its default value.
        return new PageableReadOnlyCollection<ResultElement>(campaignsResponses.TotalCount, campaignsResponses.Items.Select(x =>
            new ResultElement
            {
                Id = x.Id,
                PublisherId = x.PublisherId,
                Code = x.Code,
                ObjectType = x.ObjectType,
                StartedAt = x.StartedAt,
                FinishedAt = x.FinishedAt,
                Name = x.Name,
                Description = x.Description,
                ProductsDescription = x.ProductsDescription,
                ProductsTitle = x.ProductsTitle,
                TotalTracksCount = x.TotalTracksCount,
                TotalTracksCashback = x.TotalTracksCashback,
                Currency = x.Currency,
                AcceptGroupId = x.AcceptGroupId,
                IsAccepted = x.IsAccepted,
                IsCampaignExhausted = x.IsCampaignExhausted,
                Tags = x.Tags,
            }
        ));
    }
}

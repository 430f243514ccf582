// Stand-ins for the publisher-tracks service (GetTracksPage) and the campaign-retriever service
// (campaign tracks by codes, current chains), working on the data in StandInStore.
using Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes;
using Campaign.Retriever.Contracts.Chains.GetCurrentChainsForCampaigns;
using Core.Contracts;
using MediatR;
using Platform.Campaign.Management.Contracts.TracksForPublisher;
using ChainsQuery = Campaign.Retriever.Contracts.Chains.GetCurrentChainsForCampaigns.Query;
using CampaignTracksQuery = Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes.Query;

namespace Stubs.Services;

public sealed class TracksService(StandInStore store) : IRequestHandler<GetTracksPage.Query, PageableReadOnlyCollection<Track>>
{
    public Task<PageableReadOnlyCollection<Track>> Handle(GetTracksPage.Query request, CancellationToken ct)
    {
        lock (store)
        {
            var tracks = store.Tracks
                .Where(x => x.PublisherId == request.PublisherId && x.Item.CustomerId == request.CustomerId
                    && request.CampaignIds.Contains(x.Item.Campaign.Id))
                .Select(x => x.Item)
                .ToArray();
            return Task.FromResult(new PageableReadOnlyCollection<Track>(request.SkipTotalCount ? 0 : tracks.Length,
                tracks.Skip((int)(request.Page * request.PageCount)).Take((int)request.PageCount)));
        }
    }
}

public sealed class CampaignRetrieverService(StandInStore store) :
    IRequestHandler<CampaignTracksQuery, IReadOnlyCollection<ResultElement>>,
    IRequestHandler<ChainsQuery, IReadOnlyCollection<Chain>>
{
    public Task<IReadOnlyCollection<ResultElement>> Handle(CampaignTracksQuery request, CancellationToken ct)
    {
        lock (store)
        {
            return Task.FromResult<IReadOnlyCollection<ResultElement>>(store.CampaignTracks
                .Where(x => x.PublisherId == request.PublisherId && request.CampaignCodes.Contains(x.Item.Campaign.Code))
                .Select(x => x.Item)
                .ToArray());
        }
    }

    public Task<IReadOnlyCollection<Chain>> Handle(ChainsQuery request, CancellationToken ct)
    {
        lock (store)
        {
            return Task.FromResult<IReadOnlyCollection<Chain>>(store.Chains
                .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId
                    && x.Item.CampaignCodesInChain.Any(request.CampaignCodes.Contains))
                .Select(x => x.Item)
                .ToArray());
        }
    }
}

// Stand-in for the maker's Platform.Campaign.Management.Contracts and Campaign.Retriever.Contracts:
// the requests the module sends to the publisher-tracks and campaign-retriever services.
using System.Collections.Immutable;
using Core.Contracts;
using MediatR;
using Newtonsoft.Json.Linq;

namespace Platform.Campaign.Management.Contracts.TracksForPublisher
{
    public sealed record CampaignRef(Guid Id, string Code);

    public sealed record CampaignMechanicsRef(string Name);

    public sealed record TrackReceiptItem(Guid DocumentId);

    public sealed class Track
    {
        public Guid Id { get; set; }
        public CampaignRef Campaign { get; set; } = null!;
        public CampaignMechanicsRef CampaignMechanics { get; set; } = null!;
        public string CustomerId { get; set; } = null!;
        public int Stage { get; set; }
        public bool IsActive { get; set; }
        public long? TotalCashback { get; set; }
        public decimal AverageObjectsAmount { get; set; }
        public decimal AverageRewardObjectsAmount { get; set; }
        public long RewardObjectsAmount { get; set; }
        public float RewardObjectsCount { get; set; }
        public long RewardObjectsLimitedAmount { get; set; }
        public float TotalObjectsCount { get; set; }
        public long TotalObjectsAmount { get; set; }
        public long TotalObjectsLimitedAmount { get; set; }
        public List<TrackReceiptItem> TrackReceiptItems { get; set; } = [];
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public static class GetTracksPage
    {
        public sealed class Query : IRequest<PageableReadOnlyCollection<Track>>
        {
            public Guid PublisherId { get; set; }
            public string CustomerId { get; set; } = null!;
            public Guid[] CampaignIds { get; set; } = [];
            public bool SkipTotalCount { get; set; }
            public uint Page { get; set; }
            public uint PageCount { get; set; }
        }
    }
}

namespace Campaign.Retriever.Contracts.CampaignTracks.GetForCampaignsByCodes
{
    public sealed record CampaignRef(string Code);

    public sealed record ResultElement(CampaignRef Campaign, JObject ValuesBag);

    public sealed record Query(Guid PublisherId, List<string> CampaignCodes) : IRequest<IReadOnlyCollection<ResultElement>>;
}

namespace Campaign.Retriever.Contracts.Chains.GetCurrentChainsForCampaigns
{
    public sealed record Chain(string CurrentCampaignCode, IReadOnlyCollection<string> CampaignCodesInChain);

    public sealed record Query(Guid PublisherId, string? CustomerId, ImmutableList<string> CampaignCodes) : IRequest<IReadOnlyCollection<Chain>>;
}

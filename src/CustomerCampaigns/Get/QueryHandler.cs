/*
 * Builds one customer's view of a set of campaigns by combining tracks fetched page by page
 * through the mediator with the permissions carried on the request and with three per-customer
 * tables read from the database. Tracks are grouped by campaign id. Permissions are matched to
 * campaigns by code and reduced to the newest one per campaign. Future finish dates, additional
 * reward artifacts and optional profile weights are each keyed by campaign id, and a per-publisher
 * config hub setting decides whether profile weights are read.
 */
using Core.Storage.EntityFrameworkCore;

using MediatR;

using Microsoft.EntityFrameworkCore;

using PublisherBackend.CampaignRetrievement.Campaigns;
using PublisherBackend.CampaignRetrievement.Campaigns.Models;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Storage;

namespace PublisherBackend.CampaignRetrievement.CustomerCampaigns.Get;

public class QueryHandler(IMediator mediator, PublisherBackendDbContext dbContext, IConfigHubClient configHub) : IRequestHandler<Query, CustomerModel>
{
    public async Task<CustomerModel> Handle(Query request, CancellationToken cancellationToken)
    {
        var campaignIds = request.Campaigns.Select(x => x.Id).ToArray();
        var tracks = new List<global::Platform.Campaign.Management.Contracts.TracksForPublisher.Track>(100);
        uint page = 0;
        uint pageCount = 100;
        while (true)
        {
            var tracksPage = await mediator.Send(
                new global::Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksPage.Query
                {
                    PublisherId = request.PublisherId,
                    CustomerId = request.CustomerId,
                    CampaignIds = campaignIds,
                    SkipTotalCount = true,
                    Page = page++,
                    PageCount = pageCount
                });
            tracks.AddRange(tracksPage.Items);
            // SkipTotalCount leaves no total to compare against, so a short page is the only end
            // signal; 250 tracks arrive as 100, 100 and 50 in three requests, while exactly 200
            // tracks need a third, empty request to stop.
            if (tracksPage.Items.Count != pageCount) break;
        }
        // The projection is deferred and runs once, when grouped below; ReceiptIds drops duplicate
        // document ids across a track's receipt items.
        var campaignTracks = tracks.Select(x => new TrackModel{
            Id = x.Id,
            PublisherId = request.PublisherId,
            CampaignId = x.Campaign.Id,
            CampaignCode = x.Campaign.Code,
            Stage = x.Stage,
            CreatedAt = x.CreatedAt,
            CustomerId = x.CustomerId,
            IsActive = x.IsActive,
            TotalCashback = x.TotalCashback,
            UpdatedAt = x.UpdatedAt,
            AverageObjectsAmount = x.AverageObjectsAmount,
            CampaignMechanicsCode = x.CampaignMechanics.Name,
            RewardObjectsAmount = x.RewardObjectsAmount,
            RewardObjectsCount = x.RewardObjectsCount,
            TotalObjectsAmount = x.TotalObjectsAmount,
            TotalObjectsCount = x.TotalObjectsCount,
            AverageRewardObjectsAmount = x.AverageRewardObjectsAmount,
            RewardObjectsLimitedAmount = x.RewardObjectsLimitedAmount,
            TotalObjectsLimitedAmount = x.TotalObjectsLimitedAmount,
            ReceiptIds = x.TrackReceiptItems.Select(t => t.DocumentId).Distinct().ToArray()
        });
        
        
        var tracksResult = campaignTracks
            .GroupBy(x => x.CampaignId)
            .ToDictionary(x => x.Key, x => x.ToArray());
        
        
        // Permissions whose campaign code is absent from request.Campaigns are dropped here, which
        // keeps the First lookup below from throwing. The mechanics code is null when the campaign
        // has no mechanics or none matches the permission's mechanics id.
        var customerCampaigns = request.CustomerCampaignPermissions
            .Where(x =>  request.Campaigns.Select(c => c.Code).Contains(x.CampaignCode))
            .Select(x =>
            {
                var campaign = request.Campaigns.First(c => c.Code == x.CampaignCode);
                return new CustomerCampaignModel(campaign.Id, x.CreatedAt.UtcDateTime,
                    campaign.Mechanics?.FirstOrDefault(m => m.Id == x.CampaignMechanicsId)?.Code);
            });

        // When a campaign has several matching permissions, only the one with the latest CreatedAt
        // is kept.
        var customerCampaignModels = customerCampaigns.GroupBy(x => x.CampaignId)
            .ToDictionary(x => x.Key, x => x.MaxBy(t => t.CreatedAt))!;
        
        // Only accepts finishing after request.Now are kept; ToDictionaryAsync throws if two such
        // rows share a campaign id.
        var finishedCampaignDates = await dbContext.CustomerCampaignAccepts
            .AsNoTracking()
            .NotDeleted()
            .Where(x =>
                x.CustomerId == request.CustomerId &&
                x.PublisherId == request.PublisherId &&
                campaignIds.Contains(x.CampaignId) &&
                x.FinishedAt > request.Now)
            .ToDictionaryAsync(x => x.CampaignId, x => x.FinishedAt, cancellationToken);
        
        // Rows without an artifact id are excluded, and a campaign may collect several artifacts.
        var adRewards = await dbContext.CustomerAdditionalRewards
            .AsNoTracking()
            .Where(x =>
                x.CustomerId == request.CustomerId &&
                x.PublisherId == request.PublisherId &&
                campaignIds.Contains(x.CampaignId) &&
                x.ArtifactId.HasValue)
            .Select(x => new
            {
                x.ArtifactName, x.ArtifactValue, x.CampaignId, x.IsDepleted
            })
            .ToArrayAsync(cancellationToken);

        var adRewardsResult = adRewards.GroupBy(x => x.CampaignId)
            .ToDictionary(x => x.Key, x =>
                x.Select(t => new CampaignArtifact(t.ArtifactName, t.ArtifactValue, t.IsDepleted)).ToArray());

        var campaignRetriever = await configHub.GetValue<Campaigns.Options.CampaignRetriever>(Campaigns.Options.CampaignRetriever.ConfigPath, request.PublisherId);
        // When the publisher's setting disables profile sorting, no query runs and an empty
        // dictionary is passed on; otherwise a duplicate campaign id among the profiles makes
        // ToDictionaryAsync throw.
        var campaignProfiles = campaignRetriever.CanSortByProfile
            ? await dbContext.CustomerProfiles
                .AsNoTracking()
                .Where(x => x.CustomerId == request.CustomerId &&
                            x.PublisherId == request.PublisherId &&
                            campaignIds.Contains(x.CampaignId))
                .ToDictionaryAsync(x => x.CampaignId, x => x.Weight, cancellationToken)
            : new Dictionary<Guid, int>();

        return new CustomerModel(tracksResult, customerCampaignModels, finishedCampaignDates, adRewardsResult, campaignProfiles);
    }
}

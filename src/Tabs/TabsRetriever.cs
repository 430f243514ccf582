/*
 * Loads a publisher's active campaign tabs from the database and marks one as selected. GetAsync
 * reads the tabs in sort order. FindSelectedTabAsync then chooses a tab in this order: first a tab
 * that shares a tag with the requested campaign, then the requested tab code, then the first tab.
 * The Redis database and options are stored in the constructor but are not read by either method.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using PublisherBackend.CampaignRetrievement.Campaigns.Options;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using StackExchange.Redis;
using Core.RedisStorage;
using Core.Storage.EntityFrameworkCore;
using Campaign = PublisherBackend.Storage.Models.Campaign;

namespace PublisherBackend.CampaignRetrievement.Tabs;

public class TabsRetriever : ITabsRetriever
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly CampaignRetriever _options;
    private readonly IDatabase _redisCache;
    
    public TabsRetriever(PublisherBackendDbContext dbContext, IRedisDatabaseProvider cache,
        IOptions<CampaignRetriever> options)
    {
        _dbContext = dbContext;
        _options = options.Value;
        _redisCache = cache.GetDatabase();
    }
    
    public async Task<IReadOnlyCollection<TabResponse>> GetAsync(GetTabsRequest request, Guid publisherId, CancellationToken ct)
    {
        var result = await _dbContext.CampaignTabs
            .NotDeleted()
            .Where(x => x.IsActive && x.PublisherId == publisherId)
            .OrderBy(x => x.SortOrder)
            .ToArrayAsync(ct);
        
        // This return keeps FindSelectedTabAsync from running with no tabs, because its First()
        // calls need at least one.
        if (result.Length == 0)
            return Array.Empty<TabResponse>();

        var selectedTab = await FindSelectedTabAsync(request, result, publisherId);
        
        // Selection is matched by Code, so every tab whose code equals the chosen tab's code is
        // flagged.
        return result.Select(x => new TabResponse(x.Code, x.Name, x.Tags, x.Code == selectedTab.Code)).ToArray();
    }
    
    /// <summary>
    /// Expects a non-empty array ordered by SortOrder, so the first tab in that order wins whenever
    /// several tabs qualify.
    /// </summary>
    private async ValueTask<CampaignTab> FindSelectedTabAsync(GetTabsRequest request, CampaignTab[] tabs,
        Guid publisherId)
    {
        if (!string.IsNullOrEmpty(request.CampaignCode))
        {
            // The lookup is limited to this publisher, so another publisher's campaign code finds
            // nothing and falls through to TabCode.
            var campaign = await _dbContext.Campaigns
                .Where(x => x.PublisherId == publisherId)
                .Select(x =>  new
                {
                    x.Code,
                    x.Tags
                })
                .FirstOrDefaultAsync(x => x.Code == request.CampaignCode);
            
            if(campaign?.Tags != null)
            {
                foreach (var tab in tabs)
                {
                    // Any single shared tag is enough. A campaign with tags matching no tab falls
                    // through to the TabCode rules below.
                    if (campaign.Tags.Intersect(tab.Tags).Any())
                    {
                        return tab;
                    }
                }
            }
            
        }

        if (string.IsNullOrEmpty(request.TabCode))
            return tabs.First();

        // An unknown tab code falls back to the first tab instead of leaving nothing selected.
        return tabs.FirstOrDefault(x => x.Code == request.TabCode) ?? tabs.First();
    }
}

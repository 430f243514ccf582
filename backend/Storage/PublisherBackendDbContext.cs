/*
 * EF Core context for the publisher database. It exposes one set per main entity and configures
 * the group-item link table's two relationships. Segment, CustomerSegment and CampaignCustomerTag
 * have no set of their own; EF Core finds them through navigations by convention.
 */
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Storage;

using Campaign = PublisherBackend.Storage.Models.Campaign;

public class PublisherBackendDbContext(DbContextOptions<PublisherBackendDbContext> options) : DbContext(options)
{
    /// <summary>
    /// The static constructor runs once, before the first context of this type is created.
    /// </summary>
    static PublisherBackendDbContext()
    {
        // The module mixes UTC and local (Unspecified) times in its queries, so dates are stored
        // as timestamps without time zone and written whatever their Kind.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access and returns the context's set for that
    /// entity.
    /// </summary>
    public DbSet<Campaign> Campaigns => Set<Campaign>();
    public DbSet<CampaignTab> CampaignTabs => Set<CampaignTab>();
    public DbSet<CustomerCampaignAccept> CustomerCampaignAccepts => Set<CustomerCampaignAccept>();
    public DbSet<CustomerAdditionalReward> CustomerAdditionalRewards => Set<CustomerAdditionalReward>();
    public DbSet<CustomerProfile> CustomerProfiles => Set<CustomerProfile>();
    public DbSet<SegmentCampaign> SegmentCampaigns => Set<SegmentCampaign>();
    public DbSet<CustomerSourceOption> CustomerSourceOptions => Set<CustomerSourceOption>();
    public DbSet<CustomerSourceOptionCampaign> CustomerSourceOptionCampaigns => Set<CustomerSourceOptionCampaign>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Campaign owns many group-item rows through CampaignId. WithOne() leaves the row without
        // a navigation back to its group.
        modelBuilder.Entity<Campaign>().HasMany(x => x.CampaignItems).WithOne().HasForeignKey(x => x.CampaignId);
        // WithMany() with no collection means a campaign can be an item in many groups without
        // listing them.
        modelBuilder.Entity<CampaignGroupItem>().HasOne(x => x.CampaignItem).WithMany().HasForeignKey(x => x.CampaignItemId);
    }
}

/*
 * Runs one read-only EF Core query for the source option that matches the given UTM promo and
 * source. The result comes back with its live campaign links and their campaigns loaded.
 * CampaignPermissionFilter uses those links as grants or denials.
 */
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.UtmSourcing;

/// <summary>
/// Finds the publisher's active source option set up for exactly the customer's UTM promo and source.
/// </summary>
public class CustomerSourceRetriever(PublisherBackendDbContext dbContext) : ICustomerSourceRetriever
{
    public async Task<CustomerSourceOption?> GetForCustomerAndExplicitUtmOptions(string customerId, Guid publisherId,
        UtmOptions? utmOptions, CancellationToken ct = default)
    {
        // Concatenating two nulls gives the empty string, so when both values are null or empty
        // the method returns null without touching the database. For example, Promo "p" with
        // Source null gives "p", and the query runs.
        if (string.IsNullOrEmpty(utmOptions?.Promo + utmOptions?.Source))
            return null;

        // UTC now is compared with both window ends inclusively, and a null end leaves that side
        // open.
        var now = DateTime.UtcNow;
        // With the Promo "p", Source null example, EF Core's null comparison looks for promo "p"
        // and a null source. Options that set UtmCampaign or UtmSourceReg are never matched. No
        // ordering is applied, so if several options qualify, the database picks which one comes
        // first.
        return await dbContext.CustomerSourceOptions
            .AsNoTracking()
            .NotDeleted()
            .Include(x => x.CustomerSourceOptionCampaigns.Where(c => c.PublisherId == publisherId
                && c.DeletedAt == null && c.Campaign.DeletedAt == null))
            .ThenInclude(x => x.Campaign)
            .Where(x => x.PublisherId == publisherId
                && x.UtmPromo == utmOptions.Promo
                && x.UtmSource == utmOptions.Source
                && x.UtmCampaign == null
                && x.UtmSourceReg == null
                && (x.StartedAt == null || x.StartedAt <= now)
                && (x.FinishedAt == null || x.FinishedAt >= now))
            .FirstOrDefaultAsync(ct);
    }
}

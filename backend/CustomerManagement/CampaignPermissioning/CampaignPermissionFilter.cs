/*
 * Narrows a publisher's campaigns for one customer by building allowed and denied code sets from
 * two sources in order: the customer's permission history, fetched through MediatR, and then the
 * UTM source option found by ICustomerSourceRetriever. Each campaign is then tested against those
 * sets.
 */
using Core.CustomerCampaigns.Contracts;
using MediatR;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.CustomerManagement.UtmSourcing;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CampaignPermissioning;

using Campaign = PublisherBackend.Storage.Models.Campaign;

/// <summary>
/// Keeps the campaigns open to all that the customer is not denied, and the others that the customer
/// is granted. The customer's latest started permission wins over the UTM source option's.
/// </summary>
public class CampaignPermissionFilter(IMediator mediator, ICustomerSourceRetriever sourceRetriever) : ICampaignPermissionFilter
{
    public async Task<IReadOnlyCollection<Campaign>> FilterCampaigns(IReadOnlyCollection<Campaign> campaigns,
        string? customerId, Guid publisherId, UtmOptions? utmOptions, CancellationToken ct = default)
    {
        var allowed = new HashSet<string>();
        var denied = new HashSet<string>();

        // Without a customer id both sets stay empty, so only campaigns with IsAvailableForAll ==
        // true pass and all others are dropped.
        if (!string.IsNullOrEmpty(customerId))
        {
            // Fetches only the records for the campaigns being filtered, and only those that have
            // already started by now.
            var customerCampaigns = await mediator.Send(new Core.CustomerCampaigns.Contracts.GetPage.Query
            {
                PublisherId = publisherId,
                CustomerId = customerId,
                CampaignCodes = campaigns.Select(x => x.Code).ToList(),
                StartedAtTo = DateTimeOffset.UtcNow
            }, ct);

            // Only the record with the latest StartedAt counts for each code. For example, Granted
            // at 10:00 and Denied at 11:00 puts the code in denied. MaxBy cannot return null here
            // because every group has at least one record.
            foreach (var last in customerCampaigns.Items.GroupBy(x => x.CampaignCode).Select(x => x.MaxBy(c => c.StartedAt)!))
                (last.Permission == CustomerCampaignPermission.Denied ? denied : allowed).Add(last.CampaignCode);

            // This is null when no UTM values are given or no option matches; `?? []` then makes
            // the loop below do nothing.
            var source = await sourceRetriever.GetForCustomerAndExplicitUtmOptions(customerId, publisherId, utmOptions, ct);
            foreach (var optionCampaign in source?.CustomerSourceOptionCampaigns ?? [])
            {
                // Option entries only decide codes the customer's history left open, so history
                // always wins. For example, history Granted "A" plus an option denying "A" leaves
                // "A" allowed. If an option lists a code twice, its first entry decides.
                if (!allowed.Contains(optionCampaign.Campaign.Code) && !denied.Contains(optionCampaign.Campaign.Code))
                    (optionCampaign.IsDenied ? denied : allowed).Add(optionCampaign.Campaign.Code);
            }
        }

        var permissions = new CampaignPermissions(allowed.ToArray(), denied.ToArray());
        // IsAvailableForAll null is treated like false: such a campaign needs an explicit grant,
        // while a campaign open to all passes unless it was denied.
        return campaigns.Where(x => x.IsAvailableForAll == true
                ? !permissions.DeniedCampaignCodes.Contains(x.Code)
                : permissions.AllowedCampaignCodes.Contains(x.Code))
            .ToArray();
    }
}

/*
 * Contract for narrowing a campaign list to those one customer may see, given an optional customer
 * id and UTM options. The shown implementation returns a new array and leaves the input untouched.
 */
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CampaignPermissioning;

using Campaign = PublisherBackend.Storage.Models.Campaign;

public interface ICampaignPermissionFilter
{
    Task<IReadOnlyCollection<Campaign>> FilterCampaigns(IReadOnlyCollection<Campaign> campaigns, string? customerId,
        Guid publisherId, UtmOptions? utmOptions, CancellationToken ct = default);
}

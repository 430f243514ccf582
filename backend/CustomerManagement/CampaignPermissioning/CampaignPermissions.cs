/*
 * Carries the allowed and denied code lists; IsAvailable is true as soon as either list is
 * non-empty.
 */
namespace PublisherBackend.CustomerManagement.CampaignPermissioning;

public sealed record CampaignPermissions(string[] AllowedCampaignCodes, string[] DeniedCampaignCodes)
{
    public bool IsAvailable => AllowedCampaignCodes.Length > 0 || DeniedCampaignCodes.Length > 0;
}

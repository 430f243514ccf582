/*
 * Body for the platform accept call, carrying only the campaign code.
 */
namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class PlatformCreateOrUpdateRequest
    {
        public string CampaignCode { get; set; } = null!;
    }
}

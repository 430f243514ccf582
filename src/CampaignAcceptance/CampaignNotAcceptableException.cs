/*
 * Thrown when the platform reports a campaign as not acceptable.
 */
namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class CampaignNotAcceptableException : AcceptRequestUnprocessableException
    {
    }
}

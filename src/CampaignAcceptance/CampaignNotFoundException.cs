/*
 * Thrown when the platform reports the campaign as unknown, on accept or on decline.
 */
namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class CampaignNotFoundException : AcceptRequestUnprocessableException
    {
    }
}

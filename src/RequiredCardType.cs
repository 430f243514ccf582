/*
 * Card kinds a campaign may require; Unknown is zero, the unset default.
 */
namespace PublisherBackend.CampaignRetrievement
{
    public enum RequiredCardType
    {
        Unknown = 0,
        CymelioCardNumber,
    }
}

/*
 * Settings holder with one integer day count, zero when left unset.
 */
using Microsoft.Extensions.Options;

namespace PublisherBackend.CampaignRetrievement.Campaigns.Options;

public class CampaignMaxTime
{
    public int Days {get;set; }
}

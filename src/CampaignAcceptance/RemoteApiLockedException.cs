/*
 * Signals an HTTP 423 Locked reply from the platform API.
 */
using System;

namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class RemoteApiLockedException : Exception
    {
    }
}

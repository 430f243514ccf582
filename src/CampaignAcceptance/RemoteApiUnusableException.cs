/*
 * Signals an unexpected platform status and names it in the message, e.g. "Remote API unusable:
 * InternalServerError."
 */
using System;
using System.Net;

namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class RemoteApiUnusableException : Exception
    {
        public RemoteApiUnusableException(HttpStatusCode statusCode) 
            : base($"Remote API unusable: {statusCode}.")
        {
        }
    }
}

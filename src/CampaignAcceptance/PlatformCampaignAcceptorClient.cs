/*
 * Calls the platform's v3 customer campaign-accepts endpoints on behalf of a publisher: a POST
 * accepts a campaign by code and a DELETE declines it. Each call builds an authorized HttpClient
 * from the factory and the ConfigHub client. The HTTP status is then turned into either a
 * deserialized response or a typed exception that CampaignAcceptor maps to validation or lock
 * failures. JSON conversion goes through injected converters for the request, the success body and
 * the 400 body.
 */
using PublisherBackend.ConfigHub.Client;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Core.Serialization;
using PublisherBackend.ConfigHub.Client.Extensions;

namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class PlatformCampaignAcceptorClient : IPlatformCampaignAcceptorClient
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IJsonObjectConverter<PlatformCreateOrUpdateRequest> _requestConverter;
        private readonly IJsonObjectConverter<PlatformCreateOrUpdateResponse> _responseConverter;
        /// <summary>
        /// Reads a 400 body as a map from field name to that field's failure codes.
        /// </summary>
        private readonly IJsonObjectConverter<Dictionary<string, List<string>>> _badRequestConverter;
        private readonly IConfigHubClient _configHub;

        public PlatformCampaignAcceptorClient(
            IHttpClientFactory httpClientFactory,
            IJsonObjectConverter<PlatformCreateOrUpdateRequest> requestConverter,
            IJsonObjectConverter<PlatformCreateOrUpdateResponse> responseConverter,
            IJsonObjectConverter<Dictionary<string, List<string>>> badRequestConverter,
            IConfigHubClient configHub)
        {
            _httpClientFactory = httpClientFactory;
            _requestConverter = requestConverter;
            _responseConverter = responseConverter;
            _badRequestConverter = badRequestConverter;
            _configHub = configHub;
        }

        public async Task<PlatformCreateOrUpdateResponse> AcceptCampaign(Guid publisherId, string customerId, string campaignCode)
        {
            PlatformCreateOrUpdateRequest request = new()
            {
                CampaignCode = campaignCode,
            };
            
            string json = _requestConverter.Serialize(request);

            StringContent content = new(json, System.Text.Encoding.UTF8, "application/json");

            // The request paths are relative, so the client this returns must carry the platform
            // base address, or HttpClient rejects the call.
            HttpClient client = await _httpClientFactory.CreatePlatformClientWithAuthorizationAsync(_configHub, publisherId, nameof(PlatformCampaignAcceptorClient));

            using HttpResponseMessage response = await client.PostAsync($"v3/customers/{customerId}/campaign-accepts", content);

            // Any 2xx status counts as success, and its body is parsed as
            // PlatformCreateOrUpdateResponse.
            if (response.IsSuccessStatusCode)
            {
                string toDeserialize = await response.Content.ReadAsStringAsync();
                return _responseConverter.Deserialize(toDeserialize);
            }
            
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.BadRequest:
                {
                    string toDeserialize = await response.Content.ReadAsStringAsync();
                    
                    Dictionary<string, List<string>> failures;
                    
                    // A body that cannot be parsed still ends as the generic unprocessable failure
                    // rather than a serializer error.
                    try
                    {
                        failures = _badRequestConverter.Deserialize(toDeserialize);
                    }
                    catch
                    {
                        throw new AcceptRequestUnprocessableException();
                    }
                    
                    // The checks run in a fixed order and the first match wins: a body
                    // {"campaignCode": ["notFound", "notAcceptable"]} throws
                    // CampaignNotAcceptableException. Codes on other fields, or unknown codes,
                    // fall through to the generic exception below, which CampaignAcceptor does not
                    // map.
                    if (failures.ContainsKey("campaignCode"))
                    {
                        if (failures["campaignCode"].Contains("notAcceptable"))
                        {
                            throw new CampaignNotAcceptableException();
                        }

                        if (failures["campaignCode"].Contains("notFound"))
                        {
                            throw new CampaignNotFoundException();
                        }

                        if (failures["campaignCode"].Contains("acceptsLimitExceeded"))
                        {
                            throw new AcceptsLimitExceededException();
                        }

                        if (failures["campaignCode"].Contains("forbidden"))
                        {
                            throw new AcceptanceForbiddenException();
                        }
                    }
                    
                    throw new AcceptRequestUnprocessableException();
                }
                // 423 Locked has its own exception so that callers can report it as a lock failure
                // rather than an outage.
                case System.Net.HttpStatusCode.Locked:
                    throw new RemoteApiLockedException();
                // Every other status, 401 and 5xx included, is reported with its code in the
                // message.
                default:
                    throw new RemoteApiUnusableException(response.StatusCode);
            }
        }

        public async Task DeclineCampaign(Guid publisherId, string customerId, string campaignCode)
        {
            HttpClient client = await _httpClientFactory.CreatePlatformClientWithAuthorizationAsync(_configHub, publisherId, nameof(PlatformCampaignAcceptorClient));
            
            // The campaign code is part of the path, and the response is disposed when the block
            // ends.
            using (HttpResponseMessage response = 
                   await client.DeleteAsync($"v3/customers/{customerId}/campaign-accepts/{campaignCode}"))
            {
                if (response.IsSuccessStatusCode)
                {
                    return;
                }

                switch (response.StatusCode)
                {
                    // 404 becomes CampaignNotFoundException, which CampaignAcceptor.Decline
                    // ignores so that the local decline still completes.
                    case System.Net.HttpStatusCode.NotFound:
                        throw new CampaignNotFoundException();
                    case System.Net.HttpStatusCode.Locked:
                        throw new RemoteApiLockedException();
                    default:
                        throw new RemoteApiUnusableException(response.StatusCode);
                }
            }
        }
    }
}

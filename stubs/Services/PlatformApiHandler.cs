// Stand-in for the platform's v3 campaign-accepts HTTP API, plugged in as the message handler of
// PlatformCampaignAcceptorClient's named HttpClient. Campaigns and accepts live in StandInStore.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Services;

public sealed class PlatformApiHandler(StandInStore store) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath.Split('/').SkipWhile(x => x != "v3").ToArray();
        if (path is not ["v3", "customers", var customerId, "campaign-accepts", ..])
            return new HttpResponseMessage(HttpStatusCode.NotFound);

        if (request.Method == HttpMethod.Post && path.Length == 4)
        {
            var body = JObject.Parse(await request.Content!.ReadAsStringAsync(ct));
            var code = body.GetValue("campaignCode", StringComparison.OrdinalIgnoreCase)?.Value<string>();
            lock (store)
                return Accept(customerId, code);
        }

        if (request.Method == HttpMethod.Delete && path.Length == 5)
        {
            lock (store)
            {
                var accept = store.PlatformAccepts.FirstOrDefault(x => x.IsActive && x.CustomerId == customerId && x.CampaignCode == path[4]);
                if (accept is null)
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                accept.IsActive = false;
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
        }

        return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
    }

    private HttpResponseMessage Accept(string customerId, string? code)
    {
        var now = DateTime.UtcNow;
        var campaign = store.PlatformCampaigns.FirstOrDefault(x => x.Code == code);
        if (campaign is null)
            return Json(HttpStatusCode.BadRequest, new { campaignCode = new[] { "notFound" } });
        if (campaign.FinishedAt < now)
            return Json(HttpStatusCode.BadRequest, new { campaignCode = new[] { "notAcceptable" } });

        var accept = store.PlatformAccepts.FirstOrDefault(x => x.CustomerId == customerId && x.CampaignCode == code);
        if (accept?.IsActive != true && store.PlatformAccepts.Count(x => x.IsActive && x.CampaignCode == code) >= campaign.AcceptsLimit)
            return Json(HttpStatusCode.BadRequest, new { campaignCode = new[] { "acceptsLimitExceeded" } });

        if (accept is null)
        {
            accept = new PlatformAccept { Id = Guid.NewGuid(), CustomerId = customerId, CampaignCode = code!, CreatedAt = now };
            store.PlatformAccepts.Add(accept);
        }

        accept.IsActive = true;
        accept.StartedAt = now;
        accept.FinishedAt = campaign.FinishedAt ?? DateTime.MaxValue;
        return Json(HttpStatusCode.OK, accept);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
}

/*
 * Checks the campaign-accept endpoints. AcceptTests run against PlatformApiHandler and the
 * campaigns and accepts held in StandInStore. AcceptFailureTests run on AlteredBackend, where each
 * test scripts the platform's reply. xUnit makes a new class instance for each test, so every test
 * has its own publisher id and campaign code and never meets another test's rows or platform
 * entries.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PublisherBackend.CampaignRetrievement.CampaignAcceptance;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Stubs.Services;
using static PublisherBackend.Tests.Backend;

namespace PublisherBackend.Tests.Jobs;

[Collection(nameof(Backend))]
public sealed class AcceptTests(Backend backend)
{
    private readonly Guid _publisherId = Guid.NewGuid();
    private readonly string _code = $"accept-{Guid.NewGuid():N}";

    private string Url(string customerId = "c1") => $"/publishers/{_publisherId}/customers/{customerId}/campaign-accepts/{_code}";

    /// <summary>
    /// Seeds the campaign with an accept group and registers the same code in the platform's data.
    /// A null limit never blocks, because count &gt;= null is false in C#. A null finish never
    /// counts as past.
    /// </summary>
    private async Task<Guid> SeedCampaign(DateTime? platformFinishedAt = null, int? acceptsLimit = null)
    {
        var campaign = NewCampaign(_publisherId, _code, x => x.AcceptGroupId = Guid.NewGuid());
        await backend.Seed(campaign);
        lock (backend.Store)
            backend.Store.PlatformCampaigns.Add(new PlatformCampaign(_code, platformFinishedAt, acceptsLimit));
        return campaign.Id;
    }

    private async Task<bool> IsAccepted() =>
        (bool)(await backend.Get($"/publishers/{_publisherId}/campaigns/{_code}?customerId=c1"))["isAccepted"]!;

    [Fact]
    public async Task An_accept_is_stored_once_and_shows_on_the_campaign()
    {
        await SeedCampaign();

        Assert.Equal(HttpStatusCode.OK, (await backend.Http.PostAsync(Url(), null)).StatusCode);
        // After the first accept the platform's campaign is removed, so any later platform call
        // would get 400 notFound. The second OK therefore expects the repeat accept to be served
        // from the stored accept, and the count of 1 checks that no second row was added.
        lock (backend.Store)
            backend.Store.PlatformCampaigns.RemoveAll(x => x.Code == _code);
        Assert.Equal(HttpStatusCode.OK, (await backend.Http.PostAsync(Url(), null)).StatusCode);

        Assert.True(await IsAccepted());
        Assert.Equal(1, await backend.InScope(x => x.GetRequiredService<PublisherBackendDbContext>().CustomerCampaignAccepts.CountAsync(a => a.PublisherId == _publisherId)));
    }

    [Fact]
    public async Task A_decline_deletes_the_accept_and_a_new_accept_revives_it()
    {
        var campaignId = await SeedCampaign();
        var byId = $"/publishers/{_publisherId}/customers/c1/campaign-accepts/by-id/{campaignId}";
        // Accepts by campaign id. The delete below uses the code, and deleting by id afterwards is
        // expected to give 404 because the accept is already gone.
        await backend.Http.PostAsync(byId, null);

        Assert.Equal(HttpStatusCode.OK, (await backend.Http.DeleteAsync(Url())).StatusCode);
        Assert.False(await IsAccepted());
        Assert.Equal(HttpStatusCode.NotFound, (await backend.Http.DeleteAsync(byId)).StatusCode);

        // PlatformApiHandler finds the customer's inactive accept, makes it active again and
        // returns the same Id; the test expects the stored count to stay at 1.
        Assert.Equal(HttpStatusCode.OK, (await backend.Http.PostAsync(Url(), null)).StatusCode);
        Assert.True(await IsAccepted());
        Assert.Equal(1, await backend.InScope(x => x.GetRequiredService<PublisherBackendDbContext>().CustomerCampaignAccepts.CountAsync(a => a.CampaignId == campaignId)));
    }

    [Fact]
    public async Task The_platforms_refusals_become_failures_of_is_accepted()
    {
        await SeedCampaign(acceptsLimit: 1);
        await backend.Http.PostAsync(Url("c1"), null);

        // For c2 the handler finds no accept of c2's own and one active accept for the code, and 1
        // >= 1 gives 400 acceptsLimitExceeded. The backend is expected to answer 400 with that
        // code in the body.
        var limited = await backend.Http.PostAsync(Url("c2"), null);
        Assert.Equal(HttpStatusCode.BadRequest, limited.StatusCode);
        Assert.Contains("acceptsLimitExceeded", await limited.Content.ReadAsStringAsync());

        lock (backend.Store)
            backend.Store.PlatformCampaigns[^1] = new PlatformCampaign(_code, DateTime.UtcNow.AddDays(-1), null);
        var finished = await backend.Http.PostAsync(Url("c3"), null);
        Assert.Equal(HttpStatusCode.BadRequest, finished.StatusCode);
        Assert.Contains("notAcceptable", await finished.Content.ReadAsStringAsync());

        // No campaign with this code was seeded for the publisher, so the backend is expected to
        // answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await backend.Http.PostAsync($"/publishers/{_publisherId}/customers/c1/campaign-accepts/unknown", null)).StatusCode);
    }
}

[Collection(nameof(AlteredBackend))]
public sealed class AcceptFailureTests(AlteredBackend backend)
{
    private readonly Guid _publisherId = Guid.NewGuid();
    private readonly string _code = $"accept-{Guid.NewGuid():N}";

    /// <summary>
    /// A string body is sent exactly as written, so "" and "&lt;html&gt;" arrive unchanged. Any
    /// other body is serialized by Newtonsoft, and a missing body becomes the text null.
    /// </summary>
    private static HttpResponseMessage Answer(HttpStatusCode status, object? body = null) =>
        new(status) { Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };

    /// <summary>
    /// Calls the acceptor service directly inside a scope, so its exceptions reach the test instead
    /// of being turned into HTTP statuses.
    /// </summary>
    private Task Accept(string customerId = "c1") =>
        backend.InScope(x => x.GetRequiredService<ICampaignAcceptor>().Accept(_publisherId, customerId, _code));

    [Theory]
    [InlineData(400, """{"campaignCode":["notFound","notAcceptable"]}""", typeof(CampaignNotAcceptableException))]
    [InlineData(400, """{"campaignCode":["notFound"]}""", typeof(CampaignNotFoundException))]
    [InlineData(400, """{"campaignCode":["acceptsLimitExceeded"]}""", typeof(AcceptsLimitExceededException))]
    [InlineData(400, """{"campaignCode":["forbidden"]}""", typeof(AcceptanceForbiddenException))]
    [InlineData(400, """{"customerId":["notFound"]}""", typeof(AcceptRequestUnprocessableException))]
    [InlineData(400, "<html>", typeof(AcceptRequestUnprocessableException))]
    [InlineData(423, "", typeof(RemoteApiLockedException))]
    [InlineData(502, "", typeof(RemoteApiUnusableException))]
    public async Task The_platforms_answers_to_an_accept_become_typed_failures(int status, string body, Type failure)
    {
        backend.Platform = _ => Answer((HttpStatusCode)status, body);

        // Record.ExceptionAsync returns null when nothing is thrown, and IsType then fails, so
        // every case must throw.
        var exception = await Record.ExceptionAsync(() => backend.InScope(x =>
            x.GetRequiredService<IPlatformCampaignAcceptorClient>().AcceptCampaign(_publisherId, "c1", _code)));

        Assert.IsType(failure, exception);
    }

    [Fact]
    public async Task The_acceptor_maps_forbidden_and_locked_and_refuses_a_foreign_answer()
    {
        var campaign = NewCampaign(_publisherId, _code);
        var foreignId = Guid.NewGuid();
        // The foreign accept belongs to customer other on this campaign. Its Id is later echoed
        // back by the platform as if it were c1's.
        await backend.Seed(campaign, new CustomerCampaignAccept { Id = foreignId, PublisherId = _publisherId, CustomerId = "other", CampaignId = campaign.Id, FinishedAt = DateTime.UtcNow.AddDays(1) });
        var url = $"/publishers/{_publisherId}/customers/c1/campaign-accepts/{_code}";

        backend.Platform = _ => Answer(HttpStatusCode.BadRequest, new { campaignCode = new[] { "forbidden" } });
        var forbidden = await backend.Http.PostAsync(url, null);
        Assert.Equal(HttpStatusCode.BadRequest, forbidden.StatusCode);
        Assert.Contains("forbidden", await forbidden.Content.ReadAsStringAsync());

        // A 423 from the platform comes back from the endpoint as 423.
        backend.Platform = _ => Answer(HttpStatusCode.Locked);
        Assert.Equal(HttpStatusCode.Locked, (await backend.Http.PostAsync(url, null)).StatusCode);

        // An OK reply for another campaign code, and one that reuses the foreign accept's Id, are
        // both expected to be refused with InvalidOperationException.
        backend.Platform = _ => Answer(HttpStatusCode.OK, new { Id = Guid.NewGuid(), CustomerId = "c1", CampaignCode = "another" });
        Assert.IsType<InvalidOperationException>(await Record.ExceptionAsync(() => Accept()));

        backend.Platform = _ => Answer(HttpStatusCode.OK, new { Id = foreignId, CustomerId = "c1", CampaignCode = _code });
        Assert.IsType<InvalidOperationException>(await Record.ExceptionAsync(() => Accept()));
    }

    [Fact]
    public async Task A_decline_the_platform_does_not_know_still_deletes_but_a_locked_one_waits()
    {
        var campaign = NewCampaign(_publisherId, _code);
        await backend.Seed(campaign, new CustomerCampaignAccept { Id = Guid.NewGuid(), PublisherId = _publisherId, CustomerId = "c1", CampaignId = campaign.Id, FinishedAt = DateTime.UtcNow.AddDays(1) });
        var url = $"/publishers/{_publisherId}/customers/c1/campaign-accepts/{_code}";

        // While the platform answers locked, the accept is kept and the delete answers 423.
        backend.Platform = _ => Answer(HttpStatusCode.Locked);
        Assert.Equal(HttpStatusCode.Locked, (await backend.Http.DeleteAsync(url)).StatusCode);

        // A 404 from the platform still deletes the accept and answers OK, so the second delete
        // finds nothing and gets 404.
        backend.Platform = _ => Answer(HttpStatusCode.NotFound);
        Assert.Equal(HttpStatusCode.OK, (await backend.Http.DeleteAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await backend.Http.DeleteAsync(url)).StatusCode);
    }
}

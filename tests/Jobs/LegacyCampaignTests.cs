/*
 * Covers the legacy campaign endpoints: a POST page that lists campaigns filtered by customer and
 * utm options, and reads of a single campaign by code or by id. Tests seed data under a fresh
 * publisher and attach grants and tracks per customer. They then check which codes a customer
 * sees, which mechanics apply, and what finishedAt and stage progress the legacy responses report.
 * One test also reads the current endpoint to show that both endpoints choose the same mechanics.
 */
using System.Net;
using System.Text.Json.Nodes;
using PublisherBackend.Platform.Contracts.Campaign;
using static Core.CustomerCampaigns.Contracts.CustomerCampaignPermission;
using static PublisherBackend.Tests.Backend;

namespace PublisherBackend.Tests.Jobs;

[Collection(nameof(Backend))]
public sealed class LegacyCampaignTests(Backend backend)
{
    private readonly Guid _publisherId = Guid.NewGuid();

    /// <summary>
    /// Page posts an anonymous object as the request body; an empty object asks for the listing
    /// without any customer.
    /// </summary>
    private Task<JsonNode> Page(object request) => backend.Post($"/publishers/{_publisherId}/legacy/campaigns/page", request);

    private Task<JsonNode> Campaign(string path, string customerId = "c1") =>
        backend.Get($"/publishers/{_publisherId}/legacy/campaigns/{path}?customerId={customerId}");

    [Fact]
    public async Task The_legacy_page_and_campaign_carry_the_customers_progress()
    {
        // SortOrder 1 and 2 place dog-food before closed on the page.
        var dogFood = NewCampaign(_publisherId, "dog-food", x => x.SortOrder = 1);
        // closed is not open to everyone, loyalty is a type the legacy routes reject, and
        // elsewhere belongs to another publisher, so only dog-food is open to any customer here.
        await backend.Seed(
            dogFood,
            NewCampaign(_publisherId, "closed", x => { x.IsAvailableForAll = false; x.SortOrder = 2; }),
            NewCampaign(_publisherId, "loyalty", x => x.Type = CampaignType.Loyalty),
            NewCampaign(Guid.NewGuid(), "elsewhere"));
        backend.Grant(_publisherId, "c1", "closed", Granted, DateTimeOffset.UtcNow.AddDays(-1));
        backend.AddTrack(_publisherId, "c1", dogFood, x => { x.Stage = 1; x.TotalObjectsLimitedAmount = 150; x.TotalCashback = 10; });

        // Without a customer only dog-food shows; c1's grant on closed adds that campaign, in sort
        // order.
        Assert.Equal(["dog-food"], Codes(await Page(new { })));
        var page = await Page(new { customerId = "c1" });
        Assert.Equal(["dog-food", "closed"], Codes(page));
        Assert.Equal(50m, (decimal)page["items"]![0]!["lastTrack"]!["remainToNextStage"]!);

        var byCode = await Campaign("dog-food");
        Assert.Equal(byCode.ToJsonString(), (await Campaign($"by-id/{dogFood.Id}")).ToJsonString());
        Assert.Equal(1, (int)byCode["totalTracksCount"]!);
        Assert.Equal(10, (int)byCode["totalTracksCashback"]!);
        // A loyalty campaign answers 404 on the legacy route.
        Assert.Equal(HttpStatusCode.NotFound, (await backend.Http.GetAsync($"/publishers/{_publisherId}/legacy/campaigns/loyalty")).StatusCode);
    }

    [Fact]
    public async Task The_permission_filter_weighs_the_customers_permissions_over_the_utm_source()
    {
        // Seeds a utm option that pairs promo spring with source mail for this publisher.
        await backend.SeedUtmOption(_publisherId, "spring", "mail");
        await backend.Seed(NewCampaign(_publisherId, "open"), NewCampaign(_publisherId, "open-denied"));
        backend.Grant(_publisherId, "c1", "open-denied", Denied, DateTimeOffset.UtcNow.AddDays(-1));
        // c2's denial names closed, a code that appears in the page only when utm options are
        // sent.
        backend.Grant(_publisherId, "c2", "closed", Denied, DateTimeOffset.UtcNow.AddDays(-1));
        var utmOptions = new { promo = "spring", source = "mail" };

        // c1 sends no utm options, so its denial removes open-denied and leaves only open.
        Assert.Equal(["open"], Codes(await Page(new { customerId = "c1" })));
        // c3 holds no permissions, so the utm options alone decide what it sees, and all three
        // codes appear.
        Assert.Equal(["closed", "open", "open-denied"], Codes(await Page(new { customerId = "c3", utmOptions })).Order());
        // c2 sends the same utm options, yet its own denial of closed removes that code, so the
        // customer's permission outweighs the utm source.
        Assert.Equal(["open", "open-denied"], Codes(await Page(new { customerId = "c2", utmOptions })).Order());
    }

    [Fact]
    public async Task The_customers_chosen_mechanics_applies_in_both_retrievers()
    {
        var pro = Guid.NewGuid();
        // The $$ raw string keeps single braces as JSON and interpolates only {{...}}; it holds
        // two mechanics, main as the default and pro under a known id.
        await backend.Seed(NewCampaign(_publisherId, "two-ways", x => x.Mechanics =
            $$"""[{"Id":"{{Guid.NewGuid()}}","Code":"main","IsDefault":true,"Stages":[]},{"Id":"{{pro}}","Code":"pro","Stages":[]}]"""));
        // The grant's last argument picks pro as c1's mechanics.
        backend.Grant(_publisherId, "c1", "two-ways", Granted, DateTimeOffset.UtcNow.AddDays(-1), pro);

        Assert.Equal("pro", (string)(await Campaign("two-ways"))["mechanics"]!["code"]!);
        // c2 has no grant and gets the default, main.
        Assert.Equal("main", (string)(await Campaign("two-ways", "c2"))["mechanics"]!["code"]!);
        // The current endpoint must choose the same mechanics for c1 as the legacy one.
        Assert.Equal("pro", (string)(await backend.Get($"/publishers/{_publisherId}/campaigns/two-ways?customerId=c1"))["mechanics"]!["code"]!);
    }

    [Fact]
    public async Task A_denial_ends_the_campaign_for_the_customer_and_the_last_stage_leaves_nothing()
    {
        // The campaign ends 10 days from now, and that end date is what a customer who is still
        // granted should see.
        var campaign = NewCampaign(_publisherId, "ending", x => x.FinishedAt = DateTime.UtcNow.AddDays(10));
        await backend.Seed(campaign);
        backend.Grant(_publisherId, "c1", "ending", Granted, DateTimeOffset.UtcNow.AddDays(-3));
        // c1's denial comes after its grant, and the test expects finishedAt to be null for c1.
        backend.Grant(_publisherId, "c1", "ending", Denied, DateTimeOffset.UtcNow.AddDays(-1));
        backend.Grant(_publisherId, "c2", "ending", Granted, DateTimeOffset.UtcNow.AddDays(-1));
        backend.AddTrack(_publisherId, "c2", campaign, x => x.Stage = 2);

        Assert.Null((await Campaign("ending"))["finishedAt"]);
        var granted = await Campaign("ending", "c2");
        // c2 still holds its grant, so finishedAt is the campaign's own end date, compared by date
        // only.
        Assert.Equal(DateTime.UtcNow.AddDays(10).Date, (DateTime)granted["finishedAt"]!);
        // A track at stage 2 leaves 0 to the next stage.
        Assert.Equal(0m, (decimal)granted["lastTrack"]!["remainToNextStage"]!);
    }
}

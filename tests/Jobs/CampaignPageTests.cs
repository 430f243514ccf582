/*
 * Checks which campaigns the campaign page endpoints return for one publisher, in what order and
 * with which customer data. Each test seeds database rows with NewCampaign and puts the outside
 * services' data (permissions, tracks, chains, participations, customer tags) into StandInStore.
 * It then posts a page query and compares the item codes. The last class uses AlteredBackend,
 * where the Cymelio switch is on and permission writes fail.
 */
using Campaign.Retriever.Contracts.Chains.GetCurrentChainsForCampaigns;
using Core.RedisStorage;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.CampaignRetrievement;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.Tag;
using StackExchange.Redis;
using static Core.CustomerCampaigns.Contracts.CustomerCampaignPermission;
using static PublisherBackend.Tests.Backend;

namespace PublisherBackend.Tests.Jobs;

[Collection(nameof(Backend))]
public sealed class CampaignPageTests(Backend backend)
{
    private readonly Guid _publisherId = Guid.NewGuid();

    private Task<System.Text.Json.Nodes.JsonNode> Page(object query) => backend.Post("/campaigns/page", query);

    [Fact]
    public async Task A_page_lists_the_running_campaigns_with_the_customers_data()
    {
        var running = NewCampaign(_publisherId, "running", x => { x.SortOrder = 2; x.AcceptGroupId = Guid.NewGuid(); });
        var first = NewCampaign(_publisherId, "first", x => x.SortOrder = 1);
        // Of these campaigns the test expects only running, first and members to be live for c1.
        // Future starts in two days, over finished two days ago, personal has the customer type,
        // and removed is deleted.
        await backend.Seed(
            running,
            first,
            new CustomerProfile { Id = Guid.NewGuid(), PublisherId = _publisherId, CustomerId = "c1", CampaignId = first.Id, Weight = 1 },
            NewCampaign(_publisherId, "members", x => { x.SortOrder = 3; x.Tags = ["Authorized"]; }),
            NewCampaign(_publisherId, "future", x => x.StartedAt = DateTime.UtcNow.AddDays(2)),
            NewCampaign(_publisherId, "over", x => x.FinishedAt = DateTime.UtcNow.AddDays(-2)),
            NewCampaign(_publisherId, "personal", x => x.Type = CampaignType.CustomerCampaign),
            NewCampaign(_publisherId, "removed", x => x.DeletedAt = DateTime.UtcNow),
            new CustomerCampaignAccept { Id = Guid.NewGuid(), PublisherId = _publisherId, CustomerId = "c1", CampaignId = running.Id, FinishedAt = DateTime.UtcNow.AddDays(1) },
            new CustomerAdditionalReward { Id = Guid.NewGuid(), PublisherId = _publisherId, CustomerId = "c1", CampaignId = running.Id, ArtifactId = Guid.NewGuid(), ArtifactName = "promo", ArtifactValue = "DOG-1" });
        // Stage 1 with 150 counted: against the 200 goal of the second stage in TwoStages, that
        // leaves the 50 checked below.
        backend.AddTrack(_publisherId, "c1", running, x => { x.Stage = 1; x.TotalObjectsLimitedAmount = 150; x.TotalCashback = 10; });

        // Without a customer, the Authorized-tagged members campaign is left out, and the other
        // two come in SortOrder, 1 then 2.
        Assert.Equal(["first", "running"], Codes(await Page(new { publisherId = _publisherId })));

        var page = await Page(new { publisherId = _publisherId, customerId = "c1" });
        // With c1 the members campaign joins the list, and the expected order becomes running,
        // members, first.
        Assert.Equal(3, (int)page["totalCount"]!);
        Assert.Equal(["running", "members", "first"], Codes(page));
        var item = page["items"]![0]!;
        // These values come from the one track (count 1, cashback 10, progress 150), the seeded
        // accept that finishes tomorrow, and the additional reward's artifact value.
        Assert.Equal(1, (int)item["totalTracksCount"]!);
        Assert.Equal(10, (int)item["totalTracksCashback"]!);
        Assert.Equal(50m, (decimal)item["lastTrack"]!["remainToNextStage"]!);
        Assert.Equal(150m, (decimal)item["bars"]!["progress"]!["valueForCurrentCustomer"]!);
        Assert.True((bool)item["isAccepted"]!);
        Assert.Equal("DOG-1", (string)item["artifacts"]![0]!["value"]!);
    }

    [Fact]
    public async Task The_scenarios_page_carries_the_searched_campaigns_of_the_tab()
    {
        // Only dog-food has both the tab's pets tag and food in its name. The search is padded
        // with spaces, so the test expects it to be trimmed.
        await backend.Seed(
            NewCampaign(_publisherId, "dog-food", x => { x.Name = "Food for dogs"; x.Tags = ["pets"]; }),
            NewCampaign(_publisherId, "cat-food", x => x.Name = "Food for cats"),
            NewCampaign(_publisherId, "dog-toy", x => { x.Name = "Toy for dogs"; x.Tags = ["pets"]; }),
            new CampaignTab { Id = Guid.NewGuid(), PublisherId = _publisherId, Code = "pets", Name = "Pets", Tags = ["pets"], IsActive = true });

        var page = await backend.Post("/campaigns/page-from-scenarios", new { publisherId = _publisherId, search = " food ", tabCode = "pets" });

        Assert.Equal(1, (int)page["totalCount"]!);
        Assert.Equal(["dog-food"], Codes(page));
        Assert.Equal("pets", (string)page["items"]![0]!["tags"]![0]!);
        // A tab code that matches no tab is expected to give an empty page, not the untabbed list.
        Assert.Empty(Codes(await Page(new { publisherId = _publisherId, tabCode = "none" })));
    }

    [Fact]
    public async Task Utm_options_grant_the_source_options_campaigns_and_clear_the_cache()
    {
        // SeedUtmOption links the closed campaign to the spring/mail option. The campaign unlinked
        // is tied to the same option only through a deleted link, so it must stay hidden.
        var option = await backend.SeedUtmOption(_publisherId, "spring", "mail");
        var unlinked = NewCampaign(_publisherId, "unlinked", x => x.IsAvailableForAll = false);
        await backend.Seed(unlinked, new CustomerSourceOptionCampaign
            { Id = Guid.NewGuid(), PublisherId = _publisherId, CustomerSourceOptionId = option.Id, Campaign = unlinked, DeletedAt = DateTime.UtcNow });
        var utm = new UtmOptions { Promo = "spring", Source = "mail" };
        // Both cache keys are filled with stale before the page call, and the test expects the
        // call to delete them.
        var cache = backend.Services.GetRequiredService<IRedisDatabaseProvider>().GetDatabase();
        RedisKey[] keys = [CacheKeys.CustomerCampaignsData("c1", _publisherId), CacheKeys.CustomerCampaignPermission("c1", utm, _publisherId)];
        foreach (var key in keys)
            await cache.StringSetAsync(key, "stale");

        Assert.Equal(["closed"], Codes(await Page(new { publisherId = _publisherId, customerId = "c1", utmOptions = utm })));

        // Asked again without UTM, c1 still sees closed, so the grant is expected to outlast the
        // request; c2 was never granted and sees nothing.
        Assert.Equal(["closed"], Codes(await Page(new { publisherId = _publisherId, customerId = "c1" })));
        Assert.Empty(Codes(await Page(new { publisherId = _publisherId, customerId = "c2" })));
        Assert.False(await cache.KeyExistsAsync(keys[0]));
        Assert.False(await cache.KeyExistsAsync(keys[1]));
    }

    [Fact]
    public async Task Permissions_segments_and_customer_tags_decide_what_a_customer_sees()
    {
        var tag = Guid.NewGuid();
        var segmented = NewCampaign(_publisherId, "segmented", x => x.IsAvailableForAll = false);
        await backend.Seed(
            NewCampaign(_publisherId, "open"),
            NewCampaign(_publisherId, "open-denied"),
            NewCampaign(_publisherId, "granted", x => x.IsAvailableForAll = false),
            NewCampaign(_publisherId, "granted-later", x => x.IsAvailableForAll = false),
            NewCampaign(_publisherId, "closed", x => x.IsAvailableForAll = false),
            segmented,
            new SegmentCampaign { Id = Guid.NewGuid(), PublisherId = _publisherId, CampaignId = segmented.Id, Permission = 1,
                Segment = new Segment { Id = Guid.NewGuid(), CustomerSegments = [new() { Id = Guid.NewGuid(), CustomerId = "c1" }] } },
            NewCampaign(_publisherId, "tagged", x => x.CampaignCustomerTags = [new() { Id = Guid.NewGuid(), TagId = tag, Type = "Allowed" }]),
            NewCampaign(_publisherId, "tagged-other", x => x.CampaignCustomerTags = [new() { Id = Guid.NewGuid(), TagId = Guid.NewGuid(), Type = "Allowed" }]),
            NewCampaign(_publisherId, "not-for-tag", x => x.CampaignCustomerTags = [new() { Id = Guid.NewGuid(), TagId = tag, Type = "Disallowed" }]));
        // Expected results, case by case: open-denied is hidden by a Denied permission even though
        // it is open to all. For granted, Denied two days ago is followed by Granted yesterday,
        // and the later one counts. Granted-later only starts tomorrow, and closed has no grant.
        // Segmented reaches c1 through its segment, and tagged allows c1's tag. Tagged-other
        // allows a tag c1 lacks, and not-for-tag disallows c1's tag.
        var yesterday = DateTimeOffset.UtcNow.AddDays(-1);
        backend.Grant(_publisherId, "c1", "open-denied", Denied, yesterday);
        backend.Grant(_publisherId, "c1", "granted", Denied, yesterday.AddDays(-1));
        backend.Grant(_publisherId, "c1", "granted", Granted, yesterday);
        backend.Grant(_publisherId, "c1", "granted-later", Granted, DateTimeOffset.UtcNow.AddDays(1));
        lock (backend.Store)
            backend.Store.CustomerTags.Add(new(_publisherId, "c1", tag));

        var codes = Codes(await Page(new { publisherId = _publisherId, customerId = "c1" }));

        // The codes are sorted before the comparison, since only which campaigns appear is
        // checked.
        Assert.Equal(["granted", "open", "segmented", "tagged"], codes.Order());
    }

    [Fact]
    public async Task A_chain_shows_only_its_current_campaign()
    {
        await backend.Seed(new[] { "step1", "step2", "step3", "other", "next-of-elsewhere" }.Select(x => NewCampaign(_publisherId, x)).ToArray<object>());
        lock (backend.Store)
        {
            // ChainsService returns each chain of c1 that holds any requested code. c1 is at step2
            // of a three-step chain, so step1 and step3 are expected to be hidden. The second
            // chain's current code has no campaign here, and next-of-elsewhere is hidden as a step
            // that is not current.
            backend.Store.Chains.Add(new(_publisherId, "c1", new Chain("step2", ["step1", "step2", "step3"])));
            backend.Store.Chains.Add(new(_publisherId, "c1", new Chain("elsewhere", ["elsewhere", "next-of-elsewhere"])));
        }

        Assert.Equal(["other", "step2"], Codes(await Page(new { publisherId = _publisherId, customerId = "c1" })).Order());
    }

    [Fact]
    public async Task Exhausted_campaigns_go_last_or_hide()
    {
        var limited = NewCampaign(_publisherId, "limited", x => x.Mechanics = Mechanics(constraints: """{"MaxTracksCount":1}"""));
        var crowded = Mechanics(constraints: """{"MaxParticipationTimesForAllCustomers":5}""");
        await backend.Seed(
            limited,
            NewCampaign(_publisherId, "crowded", x => { x.Mechanics = crowded; x.SortOrder = 1; }),
            NewCampaign(_publisherId, "crowded-hidden", x => { x.Mechanics = crowded; x.HideIfPromoExhausted = true; }),
            NewCampaign(_publisherId, "fresh", x => x.SortOrder = 9));
        // Crowded and crowded-hidden both reach their limit of 5 participations. Limited is used
        // up by c1's one finished track against MaxTracksCount 1.
        backend.SetParticipations(_publisherId, "crowded", 5);
        backend.SetParticipations(_publisherId, "crowded-hidden", 5);
        backend.AddTrack(_publisherId, "c1", limited, x => x.IsActive = false);

        var page = await Page(new { publisherId = _publisherId, customerId = "c1" });

        // Fresh, the only campaign not exhausted, comes first despite its SortOrder of 9. The
        // exhausted ones follow in their own order: limited, whose SortOrder is not set, then
        // crowded at 1. Crowded-hidden, with HideIfPromoExhausted, is left out.
        Assert.Equal(["fresh", "limited", "crowded"], Codes(page));
        Assert.Equal([false, true, true], page["items"]!.AsArray().Select(x => (bool)x!["isCampaignExhausted"]!));
    }

    [Fact]
    public async Task A_group_is_exhausted_by_its_items_finished_tracks_on_the_page_and_alone()
    {
        // Both items are closed to all, so only the group itself is expected on the page.
        var itemA = NewCampaign(_publisherId, "item-a", x => x.IsAvailableForAll = false);
        var itemB = NewCampaign(_publisherId, "item-b", x => x.IsAvailableForAll = false);
        await backend.Seed(NewCampaign(_publisherId, "bundle", x =>
        {
            x.ObjectType = CampaignObjectType.Group;
            x.MaxNumberOfParticipations = 2;
            x.CampaignItems = [new() { Id = Guid.NewGuid(), CampaignItem = itemA }, new() { Id = Guid.NewGuid(), CampaignItem = itemB }];
        }));
        // c1 has finished tracks on both items; c2 has a finished track on one item and an active
        // track on the other. With MaxNumberOfParticipations 2, the test expects only c1's group
        // to be exhausted, on the page and on the single-campaign endpoint alike.
        backend.AddTrack(_publisherId, "c1", itemA, x => x.IsActive = false);
        backend.AddTrack(_publisherId, "c1", itemB, x => x.IsActive = false);
        backend.AddTrack(_publisherId, "c2", itemA, x => x.IsActive = false);
        backend.AddTrack(_publisherId, "c2", itemB);

        foreach (var (customerId, exhausted) in new[] { ("c1", true), ("c2", false) })
        {
            var page = await Page(new { publisherId = _publisherId, customerId });
            Assert.Equal(["bundle"], Codes(page));
            Assert.Equal(exhausted, (bool)page["items"]![0]!["isCampaignExhausted"]!);
            var alone = await backend.Get($"/publishers/{_publisherId}/campaigns/bundle?customerId={customerId}");
            Assert.Equal(exhausted, (bool)alone["isCampaignExhausted"]!);
        }
    }

    [Fact]
    public async Task A_page_count_is_held_to_the_querys_bounds()
    {
        // SortOrder i keeps p00 to p11 in name order.
        await backend.Seed(Enumerable.Range(0, 12).Select(i => NewCampaign(_publisherId, $"p{i:00}", x => x.SortOrder = (uint)i)).ToArray<object>());

        var second = await Page(new { publisherId = _publisherId, page = 1, pageCount = 5 });

        Assert.Equal(12, (int)second["totalCount"]!);
        // The expected p10 and p11 fit a count raised from 5 to 10 and a zero-based page: skip 1 ×
        // 10 of the 12 and two remain. Without pageCount all 12 come back, so the default count is
        // at least 12.
        Assert.Equal(["p10", "p11"], Codes(second));
        Assert.Equal(12, Codes(await Page(new { publisherId = _publisherId })).Length);
    }
}

[Collection(nameof(AlteredBackend))]
public sealed class CampaignPageFailureTests(AlteredBackend backend)
{
    private readonly Guid _publisherId = Guid.NewGuid();

    [Fact]
    public async Task A_cymelio_customer_gets_only_the_two_cymelio_campaigns()
    {
        await backend.Seed(
            NewCampaign(_publisherId, "magniy_08-04-21_cymelio"),
            NewCampaign(_publisherId, "nervo-vit_08-04-21_cymelio"),
            NewCampaign(_publisherId, "regular"));
        // This Redis key, the prefix followed by the customer id and the publisher id with no
        // separator, marks c1 as a Cymelio customer. With the switch on, both the page endpoint
        // and the legacy one are expected to return only the two Cymelio campaigns, while c2 still
        // sees all three.
        await backend.Services.GetRequiredService<IRedisDatabaseProvider>().GetDatabase()
            .StringSetAsync($"cymelio_crutch_customer_c1{_publisherId}", "1");
        string[] cymelio = ["magniy_08-04-21_cymelio", "nervo-vit_08-04-21_cymelio"];

        Assert.Equal(cymelio, Codes(await backend.Post("/campaigns/page", new { publisherId = _publisherId, customerId = "c1" })).Order());
        Assert.Equal(cymelio, Codes(await backend.Post($"/publishers/{_publisherId}/legacy/campaigns/page", new { customerId = "c1" })).Order());
        Assert.Equal(3, Codes(await backend.Post("/campaigns/page", new { publisherId = _publisherId, customerId = "c2" })).Length);
    }

    [Fact]
    public async Task A_failed_permission_call_goes_back_to_the_bus_as_delayed()
    {
        await backend.SeedUtmOption(_publisherId, "spring", "mail");

        // FailingCreateRange throws when the permission is written, yet this response is still
        // expected to list closed.
        var page = await backend.Post("/campaigns/page", new { publisherId = _publisherId, customerId = "c1", utmOptions = new { promo = "spring", source = "mail" } });

        Assert.Equal(["closed"], Codes(page));
        // The failed grant is expected to come back as an EventDelayOut for the same publisher,
        // customer and UTM promo, and nothing reaches the store's permissions.
        lock (backend.Delayed)
            Assert.Contains(backend.Delayed, x => x.PublisherId == _publisherId && x.CustomerId == "c1" && x.UtmOptions.Promo == "spring");
        lock (backend.Store)
            Assert.DoesNotContain(backend.Store.CustomerCampaigns, x => x.PublisherId == _publisherId);
    }
}

/*
 * Exercises the current campaign endpoints end to end against the shared Backend fixture. Each
 * test seeds campaigns, tracks and permission grants under its own publisher id, then reads JSON
 * back over HTTP and checks the fields that depend on the customer. Backend helpers build the
 * campaigns and their mechanics, and the Campaign helper wraps the GET with a customer query so
 * each read is made as one customer. Every test awaits Seed before adding tracks or grants that
 * name the seeded campaigns.
 */
using System.Net;
using System.Text.Json.Nodes;
using PublisherBackend.Platform.Contracts.Campaign;
using static Core.CustomerCampaigns.Contracts.CustomerCampaignPermission;
using static PublisherBackend.Tests.Backend;

namespace PublisherBackend.Tests.Jobs;

/// <summary>
/// Test classes in the Backend collection share one fixture instance and xUnit runs them one at a
/// time, so tests are kept apart by publisher id rather than by a fresh backend.
/// </summary>
[Collection(nameof(Backend))]
public sealed class CampaignTests(Backend backend)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own publisher and
    /// never sees rows that another test seeded.
    /// </summary>
    private readonly Guid _publisherId = Guid.NewGuid();

    /// <summary>
    /// path is either a campaign code or by-id/{id}; customerId defaults to c1, the customer most
    /// tests seed data for.
    /// </summary>
    private Task<JsonNode> Campaign(string path, string customerId = "c1") =>
        backend.Get($"/publishers/{_publisherId}/campaigns/{path}?customerId={customerId}");

    [Fact]
    public async Task One_campaign_by_code_or_id_with_the_customers_progress()
    {
        // A limit of three tracks, with two tracks added below, keeps this campaign under its
        // limit, so isCampaignExhausted is expected to be false.
        var campaign = NewCampaign(_publisherId, "dog-food", x => x.Mechanics = Mechanics(constraints: """{"MaxTracksCount":3}"""));
        // The order-type campaign is seeded only so the test can check that this endpoint answers
        // 404 for it.
        await backend.Seed(campaign, NewCampaign(_publisherId, "order", x => x.Type = CampaignType.Order));
        backend.AddTrack(_publisherId, "c1", campaign, x => { x.Stage = 1; x.TotalObjectsLimitedAmount = 150; x.TotalCashback = 10; });
        // A second, inactive track dated three days back; the totals add both tracks, giving 2
        // tracks and 10 + 20 = 30 cashback, while lastTrack is expected to show 50 left to the
        // next stage.
        backend.AddTrack(_publisherId, "c1", campaign, x => { x.IsActive = false; x.TotalCashback = 20; x.UpdatedAt = DateTime.UtcNow.AddDays(-3); });

        var byCode = await Campaign("dog-food");
        var byId = await Campaign($"by-id/{campaign.Id}");

        // The code route and the id route must return identical JSON, so both lookups produce the
        // same result shape.
        Assert.Equal(byCode.ToJsonString(), byId.ToJsonString());
        Assert.Equal(2, (int)byCode["totalTracksCount"]!);
        Assert.Equal(30, (int)byCode["totalTracksCashback"]!);
        // currentValueForCustomer counts this customer's tracks, 2, against the constraint of 3.
        Assert.Equal(2, (int)byCode["mechanics"]!["constraints"]!["maxTracksCount"]!["currentValueForCustomer"]!);
        Assert.Equal(50m, (decimal)byCode["lastTrack"]!["remainToNextStage"]!);
        Assert.False((bool)byCode["isCampaignExhausted"]!);
        // An order-type campaign and an unknown id both answer 404 instead of an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await backend.Http.GetAsync($"/publishers/{_publisherId}/campaigns/order")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await backend.Http.GetAsync($"/publishers/{_publisherId}/campaigns/by-id/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task The_overview_holds_the_campaigns_of_the_last_max_days()
    {
        // All dates derive from a single now, so each campaign's offset stays fixed for the whole
        // test.
        var now = DateTime.UtcNow;
        // Campaigns that ended or were deleted recently, 10 and 5 days ago, stay in the overview;
        // those 40 days ago fall out, as do the campaign that has not started yet and the
        // order-type campaign.
        await backend.Seed(
            NewCampaign(_publisherId, "running"),
            NewCampaign(_publisherId, "ended-lately", x => x.FinishedAt = now.AddDays(-10)),
            NewCampaign(_publisherId, "ended-long-ago", x => { x.StartedAt = now.AddDays(-60); x.FinishedAt = now.AddDays(-40); }),
            NewCampaign(_publisherId, "future", x => x.StartedAt = now.AddDays(2)),
            NewCampaign(_publisherId, "deleted-lately", x => { x.StartedAt = now.AddDays(-20); x.DeletedAt = now.AddDays(-5); }),
            NewCampaign(_publisherId, "deleted-long-ago", x => { x.StartedAt = now.AddDays(-60); x.DeletedAt = now.AddDays(-40); }),
            NewCampaign(_publisherId, "order", x => x.Type = CampaignType.Order));

        var overview = (await backend.Get($"/publishers/{_publisherId}/campaigns-overview")).AsArray();

        // Order sorts the codes so the check does not depend on the order the endpoint returns.
        Assert.Equal(["deleted-lately", "ended-lately", "running"], overview.Select(x => (string)x!["code"]!).Order());
    }

    [Fact]
    public async Task A_campaign_is_exhausted_by_the_customers_tracks_or_by_all_participations()
    {
        // limited allows two tracks per customer, while crowded and roomy share a cap of five
        // participations across all customers.
        var limited = NewCampaign(_publisherId, "limited", x => x.Mechanics = Mechanics(constraints: """{"MaxTracksCount":2}"""));
        var crowded = Mechanics(constraints: """{"MaxParticipationTimesForAllCustomers":5}""");
        await backend.Seed(limited, NewCampaign(_publisherId, "crowded", x => x.Mechanics = crowded), NewCampaign(_publisherId, "roomy", x => x.Mechanics = crowded));
        // c1 ends up with two finished tracks, reaching its limit of 2, so limited is exhausted
        // for c1.
        backend.AddTrack(_publisherId, "c1", limited, x => x.IsActive = false);
        backend.AddTrack(_publisherId, "c1", limited, x => x.IsActive = false);
        // c2 also has two tracks, but one of them stays active, and the test expects limited not
        // to be exhausted for c2.
        backend.AddTrack(_publisherId, "c2", limited, x => x.IsActive = false);
        backend.AddTrack(_publisherId, "c2", limited);
        // 5 participations meet crowded's cap of 5, while 4 leave roomy one short, so only crowded
        // is exhausted.
        backend.SetParticipations(_publisherId, "crowded", 5);
        backend.SetParticipations(_publisherId, "roomy", 4);

        Assert.True((bool)(await Campaign("limited"))["isCampaignExhausted"]!);
        Assert.False((bool)(await Campaign("limited", "c2"))["isCampaignExhausted"]!);
        Assert.True((bool)(await Campaign("crowded"))["isCampaignExhausted"]!);
        Assert.False((bool)(await Campaign("roomy"))["isCampaignExhausted"]!);
    }

    [Fact]
    public async Task The_next_stage_counts_amount_or_receipts_and_ends_at_the_last_stage()
    {
        var amount = NewCampaign(_publisherId, "amount");
        // receipts counts receipts toward goals of 3 and 5; the other three campaigns keep the
        // mechanics that NewCampaign gives by default.
        var receipts = NewCampaign(_publisherId, "receipts", x => x.Mechanics = Mechanics(goalType: "Receipt", stages: """[{"Goal":3,"Reward":1},{"Goal":5,"Reward":2}]"""));
        var done = NewCampaign(_publisherId, "done");
        var past = NewCampaign(_publisherId, "past");
        await backend.Seed(amount, receipts, done, past);
        // At stage 1 with a limited amount of 150, the amount campaign expects 50 left; its object
        // count of 9 does not enter that result.
        backend.AddTrack(_publisherId, "c1", amount, x => { x.Stage = 1; x.TotalObjectsLimitedAmount = 150; x.TotalObjectsCount = 9; });
        // At stage 0 with 4 receipts against a first goal of 3, the remainder is 3 - 4 = -1 and
        // the stage counts as completed; the amount of 150 plays no part.
        backend.AddTrack(_publisherId, "c1", receipts, x => { x.Stage = 0; x.TotalObjectsLimitedAmount = 150; x.TotalObjectsCount = 4; });
        // Stages 2 and 3 both report 0 remaining with no completed stage, which is how the test
        // shows progress ending at the last stage.
        backend.AddTrack(_publisherId, "c1", done, x => x.Stage = 2);
        backend.AddTrack(_publisherId, "c1", past, x => x.Stage = 3);

        var stages = new List<(decimal, bool)>();
        foreach (var code in new[] { "amount", "receipts", "done", "past" })
        {
            var track = (await Campaign(code))["lastTrack"]!;
            stages.Add(((decimal)track["remainToNextStage"]!, (bool)track["isStageCompleted"]!));
        }

        Assert.Equal([(50m, false), (-1m, true), (0m, false), (0m, false)], stages);
    }

    [Fact]
    public async Task A_withdrawal_ends_the_campaign_for_the_customer()
    {
        await backend.Seed(NewCampaign(_publisherId, "leaving"), NewCampaign(_publisherId, "left"));
        // Grants are dated relative to today, and finishedAt is compared by date only, so the time
        // of day does not affect the result.
        var today = DateTimeOffset.UtcNow;
        backend.Grant(_publisherId, "c1", "leaving", Accepted, today.AddDays(-5));
        // A withdrawal sets the customer's finishedAt to the date of the withdrawal, whether it
        // lies ahead (3 days) or in the past (2 days ago).
        backend.Grant(_publisherId, "c1", "leaving", Withdrew, today.AddDays(3));
        backend.Grant(_publisherId, "c1", "left", Accepted, today.AddDays(-5));
        backend.Grant(_publisherId, "c1", "left", Withdrew, today.AddDays(-2));

        Assert.Equal(today.AddDays(3).Date, (DateTime)(await Campaign("leaving"))["finishedAt"]!);
        Assert.Equal(today.AddDays(-2).Date, (DateTime)(await Campaign("left"))["finishedAt"]!);
        // c2 has no grants, so the response carries no finishedAt for that customer.
        Assert.Null((await Campaign("leaving", "c2"))["finishedAt"]);
    }
}

/*
 * Checks the tab listing for a publisher: which tabs appear, in what order, and which one is
 * marked as selected, either from a tab code or from a campaign's tags. SeedTabs lays down the
 * same four tabs and one tagged campaign for each test, and Selected reads back the codes flagged
 * isSelected.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Tests.Jobs;

[Collection(nameof(Backend))]
public sealed class TabsTests(Backend backend)
{
    private readonly Guid _publisherId = Guid.NewGuid();

    /// <summary>
    /// hidden is inactive and gone is deleted, so only first and second should be listed; the
    /// campaign's food tag matches the tab second.
    /// </summary>
    private Task SeedTabs() => backend.Seed(
        new CampaignTab { Id = Guid.NewGuid(), PublisherId = _publisherId, Code = "second", Name = "Second", Tags = ["food"], IsActive = true, SortOrder = 2 },
        new CampaignTab { Id = Guid.NewGuid(), PublisherId = _publisherId, Code = "first", Name = "First", Tags = ["pets"], IsActive = true, SortOrder = 1 },
        new CampaignTab { Id = Guid.NewGuid(), PublisherId = _publisherId, Code = "hidden", Name = "Hidden", IsActive = false, SortOrder = 0 },
        new CampaignTab { Id = Guid.NewGuid(), PublisherId = _publisherId, Code = "gone", Name = "Gone", IsActive = true, DeletedAt = DateTime.UtcNow },
        Backend.NewCampaign(_publisherId, "dog-food", x => x.Tags = ["food"]));

    /// <summary>
    /// query is appended as it stands, so it must start with ? or be empty.
    /// </summary>
    private async Task<string[]> Selected(string query)
    {
        var tabs = (await backend.Get($"/publishers/{_publisherId}/tabs{query}")).AsArray();
        return tabs.Where(x => (bool)x!["isSelected"]!).Select(x => (string)x!["code"]!).ToArray();
    }

    [Fact]
    public async Task Lists_the_active_tabs_in_order_and_marks_the_asked_tab()
    {
        await SeedTabs();

        var tabs = (await backend.Get($"/publishers/{_publisherId}/tabs?tabCode=second")).AsArray();

        // Tabs come back ordered by SortOrder, first (1) before second (2), even though second was
        // seeded first.
        Assert.Equal(["first", "second"], tabs.Select(x => (string)x!["code"]!));
        Assert.Equal(["second"], tabs.Where(x => (bool)x!["isSelected"]!).Select(x => (string)x!["code"]!));
    }

    [Fact]
    public async Task The_campaigns_tags_win_over_the_tab_code_and_an_unknown_tab_falls_back_to_the_first()
    {
        await SeedTabs();

        // dog-food is tagged food, which matches second, and that wins over tabCode=first.
        Assert.Equal(["second"], await Selected("?campaignCode=dog-food&tabCode=first"));
        // An unknown tab code selects the first tab in order.
        Assert.Equal(["first"], await Selected("?tabCode=nope"));
        // A publisher with no tabs gets an empty list.
        Assert.Empty((await backend.Get($"/publishers/{Guid.NewGuid()}/tabs")).AsArray());
    }
}

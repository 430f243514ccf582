/*
 * Read-only tab view with code, name, tags and a selected flag from the constructor.
 */
namespace PublisherBackend.CampaignRetrievement.Tabs;


public class TabResponse(string code, string name, string[] tags, bool isSelected)
{
    public string Code { get; } = code;

    public string Name { get; } = name;

    public string[] Tags { get; } = tags;

    public bool IsSelected { get; } = isSelected;
}

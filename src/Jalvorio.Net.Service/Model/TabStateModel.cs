/*
 * Tracks which of five navigation tabs carries the "active" CSS class. SetActiveTab clears all
 * five and then marks the one that was asked for, so at most one tab is active.
 */
namespace Jalvorio.Net.Service.Model;

public class TabStateModel
{
    public string Home { get; private set; } = "active";
    public string License { get; private set; } = string.Empty;
    public string Settings { get; private set; } = string.Empty;
    public string M2m { get; private set; } = string.Empty;
    public string Help { get; private set; } = string.Empty;

    public void SetActiveTab(string tab)
    {
        this.Home = string.Empty;
        this.Settings = string.Empty;
        this.M2m = string.Empty;
        this.License = string.Empty;
        this.Help = string.Empty;

        // The match ignores case through ToLower. An empty name selects Home. An unknown name
        // leaves every tab empty, so no tab is active.
        switch (tab.ToLower())
        {
            case "" :
            case "main":
                this.Home = "active";
                break;
            case "license":
                this.License = "active";
                break;
            case "settings":
                this.Settings = "active";
                break;
            case "m2m":
                this.M2m = "active";
                break;
            case "help":
                this.Help = "active";
                break;
        }
    }
}

/*
 * Holds the settable result of an update check: version, download link, check time and display
 * strings.
 */
namespace Jalvorio.Net.Interfaces.WebUI;

public interface IUpdateCheckInfo
{
    string DownloadVersion { get; set; }
    string DownloadUrl { get; set; }

    DateTime LastUpdateCheck { get; set; }

    string Symbol { get; set; }

    string Color { get; set; }

    string Info { get; set; }
}

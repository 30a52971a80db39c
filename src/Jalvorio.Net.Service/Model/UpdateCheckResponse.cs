namespace Jalvorio.Net.Service.Model;

/// <summary>Response model from update check server</summary>
public class UpdateCheckResponse
{
    /// <summary>Version string in format MAJOR.MINOR.PATCH.BUILD (e.g. "7.0.1.18")</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to empty like the other fields, so an unassigned value reads as "" rather than
    /// null.
    /// </summary>
    public string BuildTag { get; set; } = string.Empty;

    /// <summary>URL to a release info page</summary>
    public string InfoUrl { get; set; } = string.Empty;

    /// <summary>URL to the installer package</summary>
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>Optional release notes or changelog text</summary>
    public string ReleaseNotes { get; set; } = string.Empty;
}

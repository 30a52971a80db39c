// Stand-in for GeolocationPositionError of the NuGet package Blazor.Geolocation (not served here),
// written from its caller in this project (Jalvorio.Net.Service M2mLocation.razor.cs).
namespace Microsoft.JSInterop;

/// <summary>
/// The browser's GeolocationPositionError: Code 1 permission denied, 2 position unavailable, 3 timeout.
/// </summary>
public class GeolocationPositionError
{
    public short Code { get; set; }

    public string Message { get; set; } = string.Empty;
}

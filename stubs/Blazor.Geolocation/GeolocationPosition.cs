// Stand-in for GeolocationPosition of the NuGet package Blazor.Geolocation (not served here),
// written from its caller in this project (Jalvorio.Net.Service M2mLocation.razor.cs).
namespace Microsoft.JSInterop;

/// <summary>
/// The browser's GeolocationPosition, as wwwroot/geolocation.js hands it on.
/// </summary>
public class GeolocationPosition
{
    public GeolocationCoordinates Coords { get; set; } = new();
}

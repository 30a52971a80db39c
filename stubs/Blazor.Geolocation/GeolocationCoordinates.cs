// Stand-in for GeolocationCoordinates of the NuGet package Blazor.Geolocation (not served here),
// written from its caller in this project (Jalvorio.Net.Service M2mLocation.razor.cs).
namespace Microsoft.JSInterop;

public class GeolocationCoordinates
{
    public double Latitude { get; set; }

    public double Longitude { get; set; }
}

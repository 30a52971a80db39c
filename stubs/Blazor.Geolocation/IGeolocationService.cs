// Stand-in for IGeolocationService of the NuGet package Blazor.Geolocation (not served here),
// written from its caller in this project (Jalvorio.Net.Service Components/Controls/M2mLocation.razor.cs).
namespace Microsoft.JSInterop;

/// <summary>
/// Asks the browser for its current position (navigator.geolocation.getCurrentPosition).
/// </summary>
public interface IGeolocationService
{
    /// <summary>
    /// Calls the component's [JSInvokable] method <paramref name="onSuccessCallbackMethodName"/> with a
    /// <see cref="GeolocationPosition"/>, or <paramref name="onErrorCallbackMethodName"/> with a <see cref="GeolocationPositionError"/>.
    /// </summary>
    ValueTask GetCurrentPositionAsync<TComponent>(TComponent component, string onSuccessCallbackMethodName,
        string? onErrorCallbackMethodName = null) where TComponent : class;
}

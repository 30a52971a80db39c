// Stand-in for the geolocation service of the NuGet package Blazor.Geolocation (not served here),
// written from its caller in this project (Jalvorio.Net.Service M2mLocation.razor.cs). Register it scoped, beside IJSRuntime.
namespace Microsoft.JSInterop;

public class GeolocationService : IGeolocationService
{
    public GeolocationService(IJSRuntime jsRuntime)
    {
        m_JsRuntime = jsRuntime;
    }

    public async ValueTask GetCurrentPositionAsync<TComponent>(TComponent component, string onSuccessCallbackMethodName,
        string? onErrorCallbackMethodName = null) where TComponent : class
    {
        m_Module ??= await m_JsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath);
        // the module disposes the reference after it has called back
        await m_Module.InvokeVoidAsync("getCurrentPosition", DotNetObjectReference.Create(component),
            onSuccessCallbackMethodName, onErrorCallbackMethodName);
    }

    private const string ModulePath = "./_content/Blazor.Geolocation/geolocation.js";

    private readonly IJSRuntime m_JsRuntime;

    private IJSObjectReference? m_Module;
}

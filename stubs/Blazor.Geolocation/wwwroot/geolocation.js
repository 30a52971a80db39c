// Stand-in for the script of the NuGet package Blazor.Geolocation (not served here), written from its caller
// in this project (Jalvorio.Net.Service M2mLocation.razor.cs): asks the browser for its position and calls the
// component's [JSInvokable] methods back through its DotNetObjectReference, then releases that reference.
export function getCurrentPosition(component, onSuccess, onError) {
    const callBack = (method, arg) => (method ? component.invokeMethodAsync(method, arg) : Promise.resolve())
        .finally(() => component.dispose());
    navigator.geolocation.getCurrentPosition(
        position => callBack(onSuccess, {
            coords: { latitude: position.coords.latitude, longitude: position.coords.longitude }
        }),
        error => callBack(onError, { code: error.code, message: error.message }));
}

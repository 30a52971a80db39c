/*
 * Renders an authorized page at /m2m that edits one location-trigger model through two child
 * components and saves it with a button. OnInitialized loads the model from the service
 * infrastructure, and BuildRenderTree passes that same reference to both M2mLocation and
 * M2mTrigger. SaveSettings writes back whatever state that shared object holds at click time.
 * Tooltips are re-applied through JavaScript after each render.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Jalvorio.Net.Service.Components.Controls;
using Jalvorio.Net.Service.Interfaces;
using Jalvorio.Net.Service.Services;
using Radzen;
using Radzen.Blazor;

namespace Jalvorio.Net.Service.Components.Pages
{
    [Authorize]
    [Route("/m2m")]
    [M2m.InteractiveServerRenderMode]
    public class M2m : ComponentBase
    {
        [Inject] private IServiceInfrastructure ServiceInfrastructure { get; set; }
        [Inject] private IJSRuntime Js { get; set; }
        [Inject] private CommonLocalizationService Localizer { get; set; }

        /// <summary>
        /// Replaced in OnInitialized before the first render, so this initial instance is only seen
        /// if rendering happens without initialization.
        /// </summary>
        private Model.M2mLocationTriggerModel m_LocationTrigger = new Model.M2mLocationTriggerModel();

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs on every render, not just the first, so tooltips get re-attached to elements
            // that re-rendering has recreated.
            await Js.InvokeVoidAsync("addTooltips");
        }

        protected override void OnInitialized()
        {
            m_LocationTrigger = ServiceInfrastructure.LocationTrigger;
        }

        private async Task SaveSettings()
        {
            // Saves the field itself, so any edits the child components made to the shared object
            // are included.
            await ServiceInfrastructure.SaveLocationTriggerAsync(m_LocationTrigger);
        }

        /// <summary>
        /// Sequence numbers are fixed literals that Blazor's diffing relies on, so each must stay
        /// tied to its source position rather than being computed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Location settings row
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row bg-white pt-2");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<M2mLocation>(4);
            builder.AddComponentParameter(5, "LocationTrigger", m_LocationTrigger);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(6, "\r\n\r\n");

            // Trigger settings row with save button
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row bg-white pt-4");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col");
            builder.OpenComponent<M2mTrigger>(11);
            builder.AddComponentParameter(12, "LocationTrigger", m_LocationTrigger);
            builder.CloseComponent();

            builder.AddMarkupContent(13, "\r\n\r\n        ");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "row pt-2");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-sm-12");
            builder.OpenComponent<RadzenButton>(18);
            builder.AddComponentParameter(19, "Icon", "save");
            builder.AddComponentParameter(20, "ButtonStyle", ButtonStyle.Primary);
            // Using this as the receiver makes the page re-render after SaveSettings completes.
            builder.AddComponentParameter(21, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
            builder.AddComponentParameter(22, "Text", Localizer.Get("ConfigSaveButton"));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            // The last four closes end col-sm-12, row pt-2, col and row pt-4, in that order,
            // balancing the opens above.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Applied on the class as M2m.InteractiveServerRenderMode, so the page runs interactively
        /// over a server connection.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}

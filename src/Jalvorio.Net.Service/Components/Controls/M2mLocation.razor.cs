/*
 * Renders an editable form for a location trigger's address and GPS fields by building the render
 * tree by hand with Radzen inputs, and can fill the coordinates from the browser through a
 * geolocation service. BuildRenderTree emits a heading and a bordered container, then one row per
 * field through AddInputRow, with the GPS request row placed before latitude and longitude. Each
 * helper opens its own region, so its inner sequence numbers can restart at zero. The GPS button
 * calls GetLocation, which hands this component and the names of two JS-invokable callbacks to the
 * geolocation service. Whichever callback runs writes LocationTrigger.Location.Wpt, sets
 * m_ErrorCode and asks for a rerender.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Service.Interfaces;
using Jalvorio.Net.Service.Model;
using Jalvorio.Net.Service.Services;

using Radzen;
using Radzen.Blazor;

namespace Jalvorio.Net.Service.Components.Controls
{
    public class M2mLocation : ComponentBase
    {
        #region * properties

        /// <summary>
        /// The form binds straight to this object: every setter lambda below assigns into
        /// LocationTrigger.Location, so edits change the instance the parent passed in rather than
        /// a copy.
        /// </summary>
        [Parameter]
        public M2mLocationTriggerModel? LocationTrigger { get; set; }

        [Inject]
        private IGeolocationService GeolocationService { get; set; } = null!;

        [Inject]
        private ILogger<M2mTrigger> Logger { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        private IServiceInfrastructure ServiceInfrastructure { get; set; } = null!;

        [Inject]
        private IRuntimeSettings RuntimeSettings { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        [Inject]
        private CommonLocalizationService Localizer { get; set; } = null!;

        #endregion

        #region * data


        /// <summary>
        /// Localized text shown in red under the GPS help. It is cleared when coordinates arrive
        /// and set by GetError when the request fails, so it holds at most the last failure.
        /// </summary>
        private string m_ErrorCode = string.Empty;

        #endregion

        #region * rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With no trigger the component renders nothing at all, and both geolocation callbacks
            // also skip writing coordinates.
            if (LocationTrigger == null)
            {
                return;
            }

            // Top-level sequence numbers run from 0 to 14 and stay constant between renders, which
            // lets the diffing match each row with its previous render.
            builder.OpenElement(0, "h5");
            builder.AddContent(1, Localizer.Get("M2mLocation"));
            builder.CloseElement();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "container border border-primary bg-light py-3");

            // Each row receives the current value, a setter used as ValueChanged and an expression
            // used as ValueExpression. All three must name the same property or the input shows
            // one field and writes another.
            AddInputRow<RadzenTextBox, string>(builder, 4, "LocCountry", "LocCountryHelp",
                LocationTrigger.Location.Country,
                value => LocationTrigger.Location.Country = value,
                () => LocationTrigger.Location.Country);

            AddInputRow<RadzenTextBox, string>(builder, 5, "LocCountryCode", "LocCountryCodeHelp",
                LocationTrigger.Location.CountryCode,
                value => LocationTrigger.Location.CountryCode = value,
                () => LocationTrigger.Location.CountryCode);

            AddInputRow<RadzenTextBox, string>(builder, 6, "LocLanguageCode", "LocLanguageCodeHelp",
                LocationTrigger.Location.LanguageCode,
                value => LocationTrigger.Location.LanguageCode = value,
                () => LocationTrigger.Location.LanguageCode);

            AddInputRow<RadzenTextBox, string>(builder, 7, "LocCompany", "LocCompanyHelp",
                LocationTrigger.Location.Company,
                value => LocationTrigger.Location.Company = value,
                () => LocationTrigger.Location.Company);

            AddInputRow<RadzenTextBox, string>(builder, 8, "LocZip", "LocZipHelp",
                LocationTrigger.Location.Zip,
                value => LocationTrigger.Location.Zip = value,
                () => LocationTrigger.Location.Zip);

            AddInputRow<RadzenTextBox, string>(builder, 9, "LocStreet", "LocStreetHelp",
                LocationTrigger.Location.Street,
                value => LocationTrigger.Location.Street = value,
                () => LocationTrigger.Location.Street);

            AddInputRow<RadzenTextBox, string>(builder, 10, "LocCity", "LocCityHelp",
                LocationTrigger.Location.City,
                value => LocationTrigger.Location.City = value,
                () => LocationTrigger.Location.City);

            AddInputRow<RadzenTextBox, string>(builder, 11, "LocStateProvince", "LocStateProvinceHelp",
                LocationTrigger.Location.StateProvince,
                value => LocationTrigger.Location.StateProvince = value,
                () => LocationTrigger.Location.StateProvince);

            AddGpsRow(builder, 12);

            // Latitude and longitude are read again on every render, so coordinates written by the
            // callbacks show up here after StateHasChanged.
            AddInputRow<RadzenNumeric<double>, double>(builder, 13, "LocGpsLatitude", "LocGpsLatitudeHelp",
                LocationTrigger.Location.Wpt.Lat,
                value => LocationTrigger.Location.Wpt.Lat = value,
                () => LocationTrigger.Location.Wpt.Lat);

            AddInputRow<RadzenNumeric<double>, double>(builder, 14, "LocGpsLongitude", "LocGpsLongitudeHelp",
                LocationTrigger.Location.Wpt.Lon,
                value => LocationTrigger.Location.Wpt.Lon = value,
                () => LocationTrigger.Location.Wpt.Lon);

            builder.CloseElement();
        }

        /// <summary>
        /// TComponent has to accept parameters named Value, ValueChanged and ValueExpression of
        /// type TValue. They are passed by string, so a component without them fails only at
        /// runtime, when its parameters are set.
        /// </summary>
        private void AddInputRow<TComponent, TValue>(RenderTreeBuilder builder, int sequence, string labelKey, string helpKey,
            TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression)
            where TComponent : notnull, IComponent
        {
            // The region gives this row its own sequence space. The inner numbers 0 to 10 can then
            // repeat in every row without clashing with the caller's 4 to 14.
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row p-1 align-items-center");

            AddLabel(builder, 2, labelKey);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-sm-6");
            builder.OpenComponent<TComponent>(5);
            builder.AddComponentParameter(6, "class", "form-control");
            builder.AddComponentParameter(7, "Value", value);
            // Creating the callback with this as receiver makes Blazor rerender this component
            // after setValue has run.
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
            builder.AddComponentParameter(9, "ValueExpression", valueExpression);
            builder.CloseComponent();
            builder.CloseElement();

            AddHelpIcon(builder, 10, helpKey);

            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// The label column is col-sm-5, which with the col-sm-6 input and the col-sm-1 help icon
        /// fills the 12-column grid row.
        /// </summary>
        private void AddLabel(RenderTreeBuilder builder, int sequence, string labelKey)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-5 text-end");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "col-form-label");
            builder.OpenElement(4, "b");
            builder.AddContent(5, Localizer.Get(labelKey));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// The help text goes only into the title attribute, and the data-bs attributes mark the
        /// icon as a tooltip that opens to the left.
        /// </summary>
        private void AddHelpIcon(RenderTreeBuilder builder, int sequence, string helpKey)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-1");
            builder.AddAttribute(2, "align", "right");
            builder.OpenElement(3, "i");
            builder.AddAttribute(4, "class", "bi bi-question-circle");
            builder.AddAttribute(5, "data-bs-toggle", "tooltip");
            builder.AddAttribute(6, "data-bs-placement", "left");
            builder.AddAttribute(7, "title", Localizer.Get(helpKey));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// This row's columns are 5 for the caption, 5 for the help and error text, 1 for the
        /// button and 1 empty cell, which again adds up to 12.
        /// </summary>
        private void AddGpsRow(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-5 text-end");
            builder.OpenElement(4, "p");
            builder.OpenElement(5, "strong");
            builder.AddContent(6, Localizer.Get("LocGps"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-sm-5");
            builder.OpenElement(9, "p");
            builder.AddContent(10, Localizer.GetHtml("LocGpsHelp"));
            builder.CloseElement();
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "rz-color-danger");
            // The span is always rendered; while m_ErrorCode is empty it simply shows nothing.
            builder.AddContent(13, m_ErrorCode);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col-sm-1 text-end");
            builder.OpenComponent<RadzenButton>(16);
            builder.AddComponentParameter(17, "Variant", Variant.Text);
            builder.AddComponentParameter(18, "ButtonStyle", ButtonStyle.Primary);
            // A parameterless GetLocation is wrapped as a MouseEventArgs callback; the mouse
            // arguments are ignored.
            builder.AddComponentParameter(19, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, GetLocation));
            builder.AddComponentParameter(20, "Icon", "Explore");
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(21, "<div class=\"col-sm-1\"></div>");

            builder.CloseElement();

            builder.CloseRegion();
        }

        #endregion

        #region * methods

#pragma warning disable CA1721

        /// <summary>
        /// Results do not come back as a return value but through one of the two callbacks named
        /// here. nameof keeps those names in step with the methods if they are renamed.
        /// </summary>
        protected async Task GetLocation()
        {
            await this.GeolocationService.GetCurrentPositionAsync<M2mLocation>(this,
                nameof(OnCoordinatesPermitted),
                nameof(OnErrorRequestingCoordinates));
        }

        /// <summary>
        /// JSInvokable and public are needed because the callbacks are called by name from
        /// JavaScript through the interop reference.
        /// </summary>
        [JSInvokable]
        public async Task OnCoordinatesPermitted(GeolocationPosition position)
        {
            if (LocationTrigger != null)
            {
                // Both coordinates are overwritten, so any latitude or longitude typed by hand is
                // replaced.
                LocationTrigger.Location.Wpt.Lon = position.Coords.Longitude;
                LocationTrigger.Location.Wpt.Lat = position.Coords.Latitude;
            }


            m_ErrorCode = string.Empty;

            // InvokeAsync is used because the interop call may not run on the renderer's context.
            // StateHasChanged then redraws the numeric inputs and the cleared error text.
            await InvokeAsync(StateHasChanged);
        }

        [JSInvokable]
        public async Task OnErrorRequestingCoordinates(GeolocationPositionError error)
        {
            if (LocationTrigger != null)
            {
                // On failure both coordinates are reset to 0, which throws away whatever was
                // entered before.
                LocationTrigger.Location.Wpt.Lon = 0;
                LocationTrigger.Location.Wpt.Lat = 0;
            }

            Logger.LogError("{message} code {code}", error.Message, error.Code);
            // The numeric error code is turned into display text. For example, code 3 gives the
            // Timeout text and code 7 falls through to UnknownError.
            m_ErrorCode = GetError((int)error.Code);

            await InvokeAsync(StateHasChanged);
        }

        private string GetError(int code)
        {
            // These texts come straight from the Translations resource properties rather than from
            // Localizer, so they follow the resource culture lookup.
            return code switch
            {
                1 /*PERMISSION_DENIED*/ => Jalvorio.Net.Resources.Translations.PermissionDenied,
                2 /*POSITION_UNAVAILABLE*/ => Jalvorio.Net.Resources.Translations.PositionUnavailable,
                3 /*TIMEOUT*/ => Jalvorio.Net.Resources.Translations.Timeout,
                _ => Jalvorio.Net.Resources.Translations.UnknownError,
            };

        }
#pragma warning restore CA1721

        #endregion
    }
}

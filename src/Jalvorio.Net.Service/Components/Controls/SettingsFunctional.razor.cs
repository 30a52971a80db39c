/*
 * Renders the functional settings form for a JalvorioConfigModel: a heading, then a bordered box
 * of rows for role, data storage, time sync mode, encoding and four aging periods. Every row goes
 * through AddSettingRow, which lays out a localized title, an input cell filled by a
 * RenderFragment and an optional help icon. The fragments use AddDropDown, AddNumeric or an inline
 * checkbox, and each input writes edits straight back into ConfigModel through its ValueChanged
 * callback, so the caller's model is changed in place.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen.Blazor;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Service.Model;
using Jalvorio.Net.Service.Services;

namespace Jalvorio.Net.Service.Components.Controls;

public class SettingsFunctional : ComponentBase
{
    private const decimal MinAgingDays = 7;
    private const decimal MinOrderAgingDays = 2;
    private const decimal MaxShortAgingDays = 180;
    private const decimal MaxLongAgingDays = 3653;

    [Parameter]
    public JalvorioConfigModel? ConfigModel { get; set; }

    [Inject] private CommonLocalizationService Localizer { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ConfigModel == null)
        {
            return;
        }

        builder.OpenElement(0, "h5");
        builder.AddContent(1, Localizer.Get("ConfigFunctionalSettings"));
        builder.CloseElement();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "container border border-primary bg-light py-3");

        // Rows pass fixed sequence numbers 4 to 12; AddSettingRow opens a region at that number,
        // so the frames inside each row can reuse numbers from zero.
        AddSettingRow(builder, 4, "ConfigRoleTitle", "b",
            b => AddDropDown(b, ConfigModel.RoleValues, ConfigModel.Role,
                value => ConfigModel!.Role = value,
                () => ConfigModel!.Role),
            "ConfigRoleText");

        // The checkbox is built inline rather than through a helper; its Name matches the label's
        // Component, which ties the label to that checkbox.
        AddSettingRow(builder, 5, "ConfigDataStorageTitle", "b", b =>
        {
            b.OpenComponent<RadzenCheckBox<bool>>(0);
            b.AddComponentParameter(1, "Name", "DataStorage");
            b.AddComponentParameter(2, "Value", ConfigModel.DataStorage);
            b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => ConfigModel!.DataStorage = value));
            b.AddComponentParameter(4, "ValueExpression", (Expression<Func<bool>>)(() => ConfigModel!.DataStorage));
            b.CloseComponent();
            b.AddMarkupContent(5, " ");
            b.OpenComponent<RadzenLabel>(6);
            b.AddComponentParameter(7, "Text", Localizer.Get("ConfigEnabled"));
            b.AddComponentParameter(8, "Component", "DataStorage");
            b.CloseComponent();
        }, "ConfigDataStorageText");

        AddSettingRow(builder, 6, "ConfigTimeSyncModeText", "b",
            b => AddDropDown(b, ConfigModel.TimeSyncValues, ConfigModel.SyncMode,
                value => ConfigModel!.SyncMode = value,
                () => ConfigModel!.SyncMode),
            "ConfigTimeSyncInfoText");

        AddSettingRow(builder, 7, "ConfigEncodingTitle", "b",
            b => AddDropDown(b, ConfigModel.EncodingValues, ConfigModel.NonUnicodeEncoding,
                value => ConfigModel!.NonUnicodeEncoding = value,
                () => ConfigModel!.NonUnicodeEncoding),
            "ConfigEncodingText");

        // The aging row has no input and no help key: its content is an explanatory paragraph that
        // introduces the four numeric rows after it.
        AddSettingRow(builder, 8, "ConfigAgingTitle", "strong", b =>
        {
            b.OpenElement(0, "p");
            // Casting to MarkupString makes Blazor insert the localized text as raw HTML instead
            // of encoding it.
            b.AddContent(1, (MarkupString)Localizer.GetHtml("ConfigAgingText"));
            b.CloseElement();
        }, null);

        // Aging bounds in days: services 7 to 180, orders 2 to 180, results and M2M 7 to 3653.
        AddSettingRow(builder, 9, "ConfigServicesTitle", null,
            b => AddNumeric(b, MinAgingDays, MaxShortAgingDays, ConfigModel.ServiceAging,
                value => ConfigModel!.ServiceAging = value,
                () => ConfigModel!.ServiceAging),
            "ConfigAgingTextServices");

        AddSettingRow(builder, 10, "ConfigOrdersTitle", null,
            b => AddNumeric(b, MinOrderAgingDays, MaxShortAgingDays, ConfigModel.OrderAging,
                value => ConfigModel!.OrderAging = value,
                () => ConfigModel!.OrderAging),
            "ConfigAgingTextOrders");

        AddSettingRow(builder, 11, "ConfigResultsTitle", null,
            b => AddNumeric(b, MinAgingDays, MaxLongAgingDays, ConfigModel.DataAging,
                value => ConfigModel!.DataAging = value,
                () => ConfigModel!.DataAging),
            "ConfigAgingTextResults");

        AddSettingRow(builder, 12, "ConfigM2mTitle", null,
            b => AddNumeric(b, MinAgingDays, MaxLongAgingDays, ConfigModel.M2MAging,
                value => ConfigModel!.M2MAging = value,
                () => ConfigModel!.M2MAging),
            "ConfigAgingTextM2m");

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one form row: a 5-wide right-aligned label, a 6-wide input cell and, when helpKey is
    /// set, a 1-wide tooltip icon, 12 columns in all. With helpKey null the row ends after the
    /// input cell.
    /// </summary>
    private void AddSettingRow(RenderTreeBuilder builder, int sequence, string titleKey, string? titleTag, RenderFragment input, string? helpKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row p-1 align-items-center");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-sm-5 text-end");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "col-form-label");
        // A non-null titleTag such as b or strong wraps the title text in that element; with null
        // the text sits directly in the label.
        if (titleTag != null)
        {
            builder.OpenElement(6, titleTag);
            builder.AddContent(7, Localizer.Get(titleKey));
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(8, Localizer.Get(titleKey));
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-sm-6");
        // AddContent with a RenderFragment runs the fragment inside its own region on this
        // builder, so AddDropDown and AddNumeric can start their sequence numbers at zero.
        builder.AddContent(11, input);
        builder.CloseElement();

        if (helpKey != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-sm-1");
            builder.AddAttribute(14, "align", "right");
            builder.OpenElement(15, "i");
            builder.AddAttribute(16, "class", "bi bi-question-circle");
            builder.AddAttribute(17, "data-bs-toggle", "tooltip");
            builder.AddAttribute(18, "data-bs-placement", "left");
            builder.AddAttribute(19, "title", Localizer.Get(helpKey));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds a RadzenDropDown to the options in data; each option is read through properties named
    /// Text and Value, so the selected Value becomes the TValue written back by setValue.
    /// </summary>
    private void AddDropDown<TValue>(RenderTreeBuilder builder, object? data, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression)
    {
        builder.OpenComponent<RadzenDropDown<TValue>>(0);
        builder.AddAttribute(1, "class", "form-control");
        builder.AddComponentParameter(2, "Data", data);
        builder.AddComponentParameter(3, "TextProperty", "Text");
        builder.AddComponentParameter(4, "ValueProperty", "Value");
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        builder.AddComponentParameter(7, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Binds a RadzenNumeric between min and max; it opens no region because each call runs inside
    /// a fragment that AddSettingRow already renders in its own region.
    /// </summary>
    private void AddNumeric<TValue>(RenderTreeBuilder builder, decimal min, decimal max, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression)
    {
        builder.OpenComponent<RadzenNumeric<TValue>>(0);
        builder.AddAttribute(1, "class", "form-control");
        builder.AddComponentParameter(2, "Min", min);
        builder.AddComponentParameter(3, "Max", max);
        builder.AddComponentParameter(4, "Value", value);
        // The callback's receiver is this component, so it re-renders after each edit; the lambdas
        // read ConfigModel when they run, not when the row was built.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }
}

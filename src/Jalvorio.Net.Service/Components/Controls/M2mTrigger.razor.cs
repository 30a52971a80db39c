/*
 * Renders an editable table of location triggers: a localized heading, a header row, then one row
 * per entry in LocationTrigger.Triggers with its localized name and numeric inputs for cycles and
 * period. AddHeaderColumn and AddNumeric each wrap their output in a region, so their sequence
 * numbers restart at zero. Edits go back through ValueChanged callbacks that write straight into
 * the trigger objects, so the caller's model changes in place.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen.Blazor;
using Jalvorio.Net.Service.Model;
using Jalvorio.Net.Service.Services;

namespace Jalvorio.Net.Service.Components.Controls;

public class M2mTrigger : ComponentBase
{
    /// <summary>
    /// Input bounds handed to RadzenNumeric: cycles range 5 to 200 and period 1 to 30.
    /// </summary>
    private const decimal MinCycles = 5;
    private const decimal MaxCycles = 200;
    private const decimal MinPeriod = 1;
    private const decimal MaxPeriod = 30;

    [Parameter] public M2mLocationTriggerModel? LocationTrigger { get; set; }

    [Inject] private CommonLocalizationService Localizer { get ; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a trigger model nothing is rendered, not even the heading.
        if (LocationTrigger == null)
        {
            return;
        }

        builder.OpenElement(0, "h5");
        builder.AddContent(1, Localizer.Get("M2mTrigger"));
        builder.CloseElement();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "container border border-secondary bg-light py-3");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-group row");
        // Header widths 5, 3 and 3 plus the 1-wide help cell fill the 12-column Bootstrap grid;
        // the data rows below use the same widths so the columns line up.
        AddHeaderColumn(builder, 6, "col-sm-5 text-right", "TriggerName");
        AddHeaderColumn(builder, 7, "col-sm-3 rz-color-base-800", "TriggerCycles");
        AddHeaderColumn(builder, 8, "col-sm-3 rz-color-base-800", "TriggerPeriod");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-sm-1");
        builder.AddAttribute(11, "align", "right");
        builder.OpenElement(12, "i");
        builder.AddAttribute(13, "class", "bi bi-question-circle");
        builder.AddAttribute(14, "data-bs-toggle", "tooltip");
        builder.AddAttribute(15, "data-bs-placement", "left");
        builder.AddAttribute(16, "title", Localizer.Get("TriggerHelp"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        for (int c = 0; c < LocationTrigger.Triggers.Count; c++)
        {
            // Copy the loop counter: the lambdas below run later, after the loop, and capturing c
            // itself would leave every callback indexing Triggers at Count.
            int index = c;

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "row p-1 align-items-center");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "col-sm-5 text-end");
            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "col-form-label");
            // The label key is built from the trigger, so a trigger whose PascalCaseName is Foo
            // looks up TriggerNameFoo.
            builder.AddContent(23, Localizer.Get("TriggerName" + LocationTrigger.Triggers[index].PascalCaseName));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-sm-3");
            // The current value is passed for display, the setter lambda writes the edited value
            // back into the same list entry, and the expression lets the input identify the bound
            // member.
            AddNumeric(builder, 26, MinCycles, MaxCycles,
                LocationTrigger.Triggers[index].Cycles,
                value => LocationTrigger!.Triggers[index].Cycles = value,
                () => LocationTrigger!.Triggers[index].Cycles);
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-sm-3");
            AddNumeric(builder, 29, MinPeriod, MaxPeriod,
                LocationTrigger.Triggers[index].Period,
                value => LocationTrigger!.Triggers[index].Period = value,
                () => LocationTrigger!.Triggers[index].Period);
            builder.CloseElement();

            builder.AddMarkupContent(30, "<div class=\"col-sm-1\" align=\"right\"></div>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void AddHeaderColumn(RenderTreeBuilder builder, int sequence, string cssClass, string titleKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "strong");
        builder.AddContent(3, Localizer.Get(titleKey));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds one RadzenNumeric bound to a value of type TValue; Min and Max are passed as decimals
    /// whatever TValue is. Creating the callback with this as receiver makes this component
    /// re-render after each change.
    /// </summary>
    private void AddNumeric<TValue>(RenderTreeBuilder builder, int sequence, decimal min, decimal max, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenNumeric<TValue>>(0);
        builder.AddComponentParameter(1, "Min", min);
        builder.AddComponentParameter(2, "Max", max);
        builder.AddAttribute(3, "class", "form-control");
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}

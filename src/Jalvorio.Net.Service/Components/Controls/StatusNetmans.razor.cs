#region
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MvvmGen.Events;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Service.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

using Jalvorio.Net.Service.Event;
using System.Globalization;
using System.Threading;
#endregion

namespace Jalvorio.Net.Service.Components.Controls;

/// <summary>
/// Shows the jalvorio information.
/// </summary>
public partial class StatusNetmans: ComponentBase, IDisposable, IEventSubscriber<UpdateNetmansEvent>
{
    #region Properties
    /// <summary>
    /// The collection of all netmans.
    /// </summary>
    private ObservableCollection<IJalvorioData> OtherNetmans { get; } = new();

    [Inject]
    private CommonLocalizationService Localizer { get; set; } = null!;

    [Inject]
    private IEventAggregator EventAggregator { get; set; } = null!;

    [Inject]
    private ILogger<StatusNetmans> Logger { get; set; } = null!;
    
    [Parameter]
    public required IRuntimeSettings Settings { get; set; } = null!;

    [Parameter]
    public required IJalvorioInfo JalvorioInfo { get; set; } = null!;
        
    #endregion
    #region Methods
    /// <summary>
    /// Dispose aggregates
    /// </summary>
    public void Dispose()
    {
        Logger?.LogTrace("-");
        // Unregistering stops the aggregator from calling a disposed component.
        EventAggregator?.UnregisterSubscriber(this);
    }

    #region IEventSubscriber
    public void OnEvent(UpdateNetmansEvent eventData)
    {
        UpdateNetmans();
    }
    #endregion
    
    /// <summary>
    /// Services base method
    /// </summary>
    protected override void OnInitialized()
    {
        //tried in .razor not work, probably that do not work if used as RendererInfo is not updated.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Language);        

        EventAggregator?.RegisterSubscriber(this);
        UpdateNetmans();
    }

    /// <summary>
    /// Calls to update the other netmans
    /// </summary>
    private void UpdateNetmans()
    {
        // InvokeAsync runs the update on the renderer's context, because OnEvent can arrive on
        // another thread. The task is discarded, so an exception inside it never reaches the
        // caller.
        _ = InvokeAsync(() =>
        {
            //We need to change UI culture somwhere here - but have not idea which event generates any activity inside InvokeAsync
            //thus, at the beginning as we use translation texts.
            
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Language);     

            foreach (var otherJalvorio in JalvorioInfo.GetOtherNetmans())
            {
                Logger?.LogTrace("{name} is active {active}, ip {ip}", otherJalvorio.HostName, otherJalvorio.IsActive, otherJalvorio.IPAddresses);
                // Entries match by HostName and are updated in place, so the same object stays in
                // the collection. A repeated host name in one list updates the entry just added.
                var old = OtherNetmans.FirstOrDefault(n => n.HostName == otherJalvorio.HostName);
                if (old is { } s)
                {
                    s.Update(otherJalvorio);
                }
                else
                {
                    OtherNetmans.Add(otherJalvorio);
                }
            }
            var toRemove = new List<IJalvorioData>();
            var check = JalvorioInfo.GetOtherNetmans();
            // Removals are collected first, since removing from OtherNetmans while enumerating it
            // would throw.
            foreach (var jalvorio in OtherNetmans)
            {
                var exist = check.FirstOrDefault(n => n.HostName == jalvorio.HostName);
                if (exist == null)
                {
                    toRemove.Add(jalvorio);
                }
            }
            foreach (var remove in toRemove)
            {
                OtherNetmans.Remove(remove);
            }
                
            // A change driven by an event does not re-render on its own, so a render is requested
            // here.
            StateHasChanged();
        });
    }

    #endregion
}

/*
 * Displays the utilisation monitor's history, loading it when the component initialises and
 * reloading it each time an UpdateUtilisationEvent reaches this subscriber through the event
 * aggregator; Dispose unregisters the subscription.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using MvvmGen.Events;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Service.Event;
using Jalvorio.Net.Service.Interfaces;
using Microsoft.Extensions.Logging;
using Jalvorio.Net.Service.Model;
using Jalvorio.Net.Service.Services;

namespace Jalvorio.Net.Service.Components.Controls{
    public partial class StatusUtilisation : ComponentBase, IDisposable, IEventSubscriber<UpdateUtilisationEvent>{
        [Inject] private IUtilisationMonitor Monitor { get; set; }
        [Inject] private IEventAggregator EventAggregator { get; set; }
        [Inject] private CommonLocalizationService Localizer { get; set; }
        
        [Inject] private ILogger<StatusUtilisation> Logger { get; set; }

        [Parameter] public required IRuntimeSettings Settings{ get; set; }
        
        private IReadOnlyList<DataItem> QueuePoints { get; set; } = System.Array.Empty<DataItem>();

        public void Dispose(){
            Logger?.LogTrace("-");
            EventAggregator?.UnregisterSubscriber(this);
        }

        public void OnEvent(UpdateUtilisationEvent eventData){
            Refresh();
        }

        protected override void OnInitialized(){
            // Sets the current thread's UI culture from Settings.Language, so Settings must be
            // supplied before initialisation.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new(Settings.Language);
            EventAggregator?.RegisterSubscriber(this);
            // A null monitor or null history yields an empty list, so rendering never sees null.
            QueuePoints = Monitor?.GetHistory() ?? [];
        }

        private void Refresh()
        {
            // InvokeAsync runs the reload and StateHasChanged on the component's dispatcher, so an
            // event raised on another thread still updates state on the renderer's context.
            InvokeAsync(() =>
            {
                QueuePoints = Monitor?.GetHistory() ?? [];
                StateHasChanged();
            });
        }
    }
}

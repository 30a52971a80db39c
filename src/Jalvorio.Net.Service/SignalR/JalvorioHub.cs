/*
 * Relays two parameterless notifications: when any client calls UpdateNetmans or UpdateServices,
 * the hub invokes the same-named method on every connected client.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Jalvorio.Net.Service.Interfaces;

namespace Jalvorio.Net.Service.SignalR
{
    public class JalvorioHub: Hub<IJalvorioHub>
    {
        public async Task UpdateNetmans()
        {
            await Clients.All.UpdateNetmans();
        }

        public async Task UpdateServices()
        {
            await Clients.All.UpdateServices();
        }
    }
}

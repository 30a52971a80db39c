/*
 * Holds details of one service connection for the web UI and derives display values from them.
 * These are a formatted last-login string and Font Awesome icon class names for readiness and
 * state. The copy constructor takes its values from any IServiceInfo.
 */
using System;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.WebUI;

namespace Jalvorio.Net.Service.Model
{
    public class ServiceInfo : IServiceInfo
    {
        public ServiceInfo()
        { }

        /// <summary>
        /// LastLogin is not among the copied values, so it keeps default(DateTime) until assigned.
        /// </summary>
        public ServiceInfo(IServiceInfo other)
        {
            DId = other.DId;
            DLoc = other.DLoc;
            Di = other.Di;
            Do = other.Do;
            Encoding = other.Encoding;
            IPAddress = other.IPAddress;
            LastId = other.LastId;
            Prio = other.Prio;
            ReadyToReceive = other.ReadyToReceive;
            State = other.State;
            Version = other.Version;
            ErrorCount = other.ErrorCount;
        }

        public string DId { get; set; }
        public string DLoc { get; set; }
        public string Di { get; set; }
        public string Do { get; set; }
        public string Encoding { get; set; }
        public int ErrorCount { get; set; }
        public string IPAddress { get; set; }
        public string LastId { get; set; }
        public DateTime LastLogin { get; set; }
        /// <summary>
        /// Uses the current culture's short date ("d") and long time ("T") patterns joined by " -
        /// ".
        /// </summary>
        public string LastLoginAsString => $"{LastLogin:d} - {LastLogin:T}";
        public string Prio { get; set; }
        /// <summary>
        /// Shows the pause icon while the service is not ready to receive and the play icon once it
        /// is.
        /// </summary>
        public string ReadySymbol => !ReadyToReceive ? "fas fa-pause-circle" : "far fa-play-circle";
        public bool ReadyToReceive { get; set; }
        public ServiceState State { get; set; }

        public string StateSymbol
        {
            get
            {
                // Each of the four named states maps to its own icon class. Any other value,
                // including numbers outside the enum, falls through to the question-circle icon.
                switch (State)
                {
                    case ServiceState.Connected:
                        {
                            return "fas fa-arrow-alt-circle-down";
                        }

                    case ServiceState.Processing:
                        {
                            return "fas fa-copy";
                        }

                    case ServiceState.WaitingForInput:
                        {
                            return "far fa-check-circle";
                        }

                    case ServiceState.Disconnected:
                        {
                            return "far fa-door-closed";
                        }

                    default: return "fas fa-question-circle";
                }

            }
        }
        public string Version { get; set; }
    }
}

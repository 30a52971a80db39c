using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Resources;
using System;

namespace Jalvorio.Net.Service.Model
{
    /// <summary>
    ///     The Jalvorio service data object (dto)
    /// </summary>
    /// <seealso cref="IJalvorioData" />
    public class FoundJalvorioModel : IJalvorioData
    {
        public FoundJalvorioModel()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FoundJalvorioModel" /> class.
        /// </summary>
        /// <param name="other">The other.</param>
        public FoundJalvorioModel(IJalvorioData other)
        {
            // Update leaves IsDead alone, and IsDead is get-only. It is therefore set only here
            // and stays fixed for the life of the object.
            Update(other);
            IsDead = other.IsDead;
        }

        /// <summary>
        ///     Gets the active symbol.
        /// </summary>
        /// <value>The active symbol.</value>
        public string ActiveSymbol
        {
            get
            {
                // Our own instance adds asa-table-primary. A filled check circle marks an active
                // instance, an empty circle an inactive one.
                return OurInstance
                    ? IsActive 
                        ? "asa-table-primary fas fa-check-circle" 
                        : "asa-table-primary far fa-circle"
                    : IsActive
                        ? "fas fa-check-circle"
                        : "far fa-circle";
            }
        }

        /// <summary>
        ///     Gets the name of the class.
        /// </summary>
        /// <value>The name of the class.</value>
        public string ClassName
        {
            get
            {
                // Only our own instance is highlighted; other rows get no class.
                return OurInstance ? "table-primary text-light asa-bg-medium-blue" : string.Empty;
            }
        }

        /// <summary>
        ///     Gets or sets the name of the host.
        /// </summary>
        /// <value>The name of the host.</value>
        public string HostName { get; set; }
        
        /// <summary>
        ///     Gets or sets the ip addresses.
        /// </summary>
        /// <value>The ip addresses.</value>
        public string IPAddresses { get; set; }

        /// <summary>
        ///     Gets the ip addresses formatted.
        /// </summary>
        /// <value>The ip addresses formatted.</value>
        public string IPAddressesFormatted
        {
            get
            {
                // IPAddresses is a comma-separated list.
                if (string.IsNullOrEmpty(IPAddresses))
                {
                    return string.Empty;
                }

                // "a,b" becomes "a,<br/>b". The result holds markup and must be rendered as HTML.
                // Spaces around entries are kept.
                var ips = IPAddresses.Split(',');
                // A single address is returned unchanged.
                if (ips.Length < 2)
                {
                    return IPAddresses;
                }

                var formattedIPs = string.Empty;
                var i            = 0;

                foreach (var ip in ips)
                {
                    formattedIPs += ip;
                    i++;
                    // The separator goes between entries only, never after the last.
                    if (i < ips.Length)
                    {
                        formattedIPs += ",<br/>";
                    }
                }

                return formattedIPs;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is active.
        /// </summary>
        /// <value><c>true</c> if this instance is active; otherwise, <c>false</c>.</value>
        public bool IsActive { get; set; }

        /// <summary>
        ///     Gets a value indicating whether this instance is dead.
        /// </summary>
        /// <value><c>true</c> if this instance is dead; otherwise, <c>false</c>.</value>
        public bool IsDead { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is proxy.
        /// </summary>
        /// <value><c>true</c> if this instance is proxy; otherwise, <c>false</c>.</value>
        public bool IsProxy { get; set; }

        /// <summary>
        ///     Gets the last detected.
        /// </summary>
        /// <value>The last detected.</value>
        public DateTime LastDetected { get; set; }

        /// <summary>
        /// Short date and long time in the current culture, joined by " - ".
        /// </summary>
        public string LastDetectedAsString => $"{LastDetected:d} - {LastDetected:T}";

        /// <summary>
        ///     Gets or sets a value indicating whether [our instance].
        /// </summary>
        /// <value><c>true</c> if [our instance]; otherwise, <c>false</c>.</value>
        public bool OurInstance { get; set; }

        /// <summary>
        ///     Gets or sets the proxy IP addresses.
        /// </summary>
        /// <value>The proxy IP addresses.</value>
        public string ProxyIPAddresses { get; set; }

        /// <summary>
        ///     Gets the role.
        /// </summary>
        /// <value>The role.</value>
        public Role Role { get; set; }

        /// <summary>
        ///     Gets the role as string.
        /// </summary>
        /// <value>The role as string.</value>
        public string RoleAsString
        {
            get
            {
                // Only AlwaysActive and MobilePassive come from Translations. The other roles show
                // fixed English text.
                return Role switch
                {
                    Role.AlwaysActive   => Translations.AlwaysActive,
                    Role.Backup         => "backup role?",
                    Role.MobilePassive  => Translations.MobilePassive,
                    _                   => "Unknown role?",
                };
            }
        }

        /// <summary>
        ///     Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Version { get; set; }

        /// <summary>
        ///     Gets the address of the instance's web UI.
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        ///     Takes the values of the instance found again.
        /// </summary>
        public void Update(IJalvorioData update)
        {
            // Copies every value except IsDead, which only the copy constructor sets.
            HostName = update.HostName;
            IPAddresses = update.IPAddresses;
            IsActive = update.IsActive;
            IsProxy = update.IsProxy;
            LastDetected = update.LastDetected;
            OurInstance = update.OurInstance;
            ProxyIPAddresses = update.ProxyIPAddresses;
            Role = update.Role;
            Url = update.Url;
            Version = update.Version;
        }
    }
}

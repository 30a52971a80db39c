/*
 * Serves as the settings form model: it mirrors values from an IConfigurationAdapter into flat
 * properties and provides fixed option lists for the form's dropdowns. Init copies the runtime,
 * time sync, aging and data storage sections, turning aging TimeSpans into whole days and the
 * storage mode into a bool. Update compares this instance with an edited copy, writes only the
 * changed sections back to the adapter, and returns flags naming them. Because Update compares
 * against this instance's own values, Init must run first for the returned flags to reflect real
 * differences. RestoreDefaultsAsync resets the adapter and then reloads through Init.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Resources;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Jalvorio.Net.Service.Model
{
    /// <summary>
    ///     The Jalvorio Configuration
    /// </summary>
    public class JalvorioConfig
    {
        public JalvorioConfig()
        {
        }

        public Authentication AuthenticationLevel { get; set; }
        /// <summary>
        /// Whole days, truncated from the configured TimeSpan; the three other aging properties
        /// work the same way.
        /// </summary>
        public int DataAging { get; set; }
        /// <summary>
        /// True means Database storage. On write-back, false selects InMemory, and Init maps any
        /// mode other than Database to false.
        /// </summary>
        public bool DataStorage { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Init reads the level from the runtime string through GetLogLevel, so an unrecognised
        /// string shows up here as Information.
        /// </summary>
        public LogLevel LogLevel { get; set; }
        public int M2MAging { get; set; }
        /// <summary>
        /// A code page number. Update passes it to Encoding.GetEncoding, which throws for a code
        /// page the runtime cannot supply.
        /// </summary>
        public int NonUnicodeEncoding { get; set; }
        public int OrderAging { get; set; }
        public Role Role { get; set; }
        public int ServiceAging { get; set; }
        public TimeSyncMode SyncMode { get; set; }

        /// <summary>
        /// The Values are compared as plain strings with Language.
        /// </summary>
        public List<SelectListItem> CultureValues { get; } = new()
        {
            new SelectListItem
            {
                Value = "en",
                Text = Translations.English
            },
            new SelectListItem
            {
                Value = "de",
                Text = Translations.German
            }
        };
        /// <summary>
        /// The Values are LogLevel member names, so a posted choice binds back to the LogLevel
        /// property.
        /// </summary>
        public List<SelectListItem> LogLevelValues { get; } = new()
        {
            new SelectListItem
            {
                Value = LogLevel.Trace.ToString(),
                Text = "Trace"
            },
            new SelectListItem
            {
                Value = LogLevel.Debug.ToString(),
                Text = "Debug"
            },
            new SelectListItem
            {
                Value = LogLevel.Information.ToString(), Text = "Information (Default)"
            },
            new SelectListItem
            {
                Value = LogLevel.Warning.ToString(),
                Text = "Warning"
            },
            new SelectListItem
            {
                Value = LogLevel.Error.ToString(),
                Text = "Error"
            }
        };
        /// <summary>
        /// The Values are Role member names, so they bind to the Role property; only these two
        /// roles can be chosen here.
        /// </summary>
        public List<SelectListItem> RoleValues { get; } = new()
        {
            new SelectListItem
            {
                Value = "MobilePassive",
                Text = Translations.MobilePassive
            },

            new SelectListItem
            {
                Value = "AlwaysActive",
                Text = Translations.AlwaysActive
            }
        };
        /// <summary>
        /// The Values are TimeSyncMode member names and bind to SyncMode.
        /// </summary>
        public List<SelectListItem> TimeSyncValues { get; } = new()
        {
            new SelectListItem { Value = "Off", Text = Translations.ConfigTimeSyncOff },
            new SelectListItem { Value = "SyncToClients", Text = Translations.ConfigTimeSyncDefault },
            new SelectListItem { Value = "SyncFromClient", Text = Translations.ConfigTimeSyncOnlyJalvorio },
            new SelectListItem { Value = "SyncFromToClients", Text = Translations.ConfigTimeSyncJalvorioClients }
        };
        /// <summary>
        /// The Values are code page numbers as strings and bind to NonUnicodeEncoding.
        /// </summary>
        public List<SelectListItem> EncodingValues { get; } = new()
        {
            new SelectListItem { Value = "874", Text = "874, Thai" },
            new SelectListItem { Value = "932", Text = "932, Japanese" },
            new SelectListItem { Value = "936", Text = "936, Simplified Chines" },
            new SelectListItem { Value = "949", Text = "949, Korean" },
            new SelectListItem { Value = "950", Text = "950, Traditional Chinese" },
            new SelectListItem { Value = "1250", Text = "1250, Central European" },
            new SelectListItem { Value = "1251", Text = "1251, Cyrillic" },
            new SelectListItem { Value = "1252", Text = "1252, Western Europe" },
            new SelectListItem { Value = "1253", Text = "1253, Greek" },
            new SelectListItem { Value = "1254", Text = "1254, Turkish" },
            new SelectListItem { Value = "1255", Text = "1255, Hebrew" },
            new SelectListItem { Value = "1256", Text = "1256, Arabic" },
            new SelectListItem { Value = "1257", Text = "1257, Baltic" },
            new SelectListItem { Value = "1258", Text = "1258, Vietnamese" }
        };
        /// <summary>
        /// The Values are Authentication member names and bind to AuthenticationLevel.
        /// </summary>
        public List<SelectListItem> AuthenticationValues { get; } = new()
        {
            new SelectListItem { Value = "Off", Text = Translations.AuthenticationOff },
            new SelectListItem { Value = "UserLoginRequired", Text = Translations.AuthenticationUser},
            new SelectListItem { Value = "AdminLoginRequired", Text = Translations.AuthenticationAdmin }
        };

        /// <summary>
        /// Every property is overwritten from the adapter, so earlier edits on this instance are
        /// discarded.
        /// </summary>
        public void Init(IConfigurationAdapter configuration)
        {
            var runtime = configuration.GetRuntimeConfiguration();
            AuthenticationLevel = runtime.AuthenticationLevel;
            Language            = runtime.Language;
            // Only the code page number of the Encoding object is kept; Update rebuilds the
            // Encoding from it.
            NonUnicodeEncoding  = runtime.NonUnicodeEncoding.CodePage;
            LogLevel            = GetLogLevel(runtime.LogLevel);
            Role                = runtime.Role;

            var timeSync        = configuration.GetTimesyncConfiguration();
            SyncMode            = timeSync.SyncMode;

            var aging           = configuration.GetAgingConfiguration();
            // The cast truncates toward zero: 36 hours gives 1.5 days, which becomes 1.
            DataAging           = (int)aging.DataAging.TotalDays;
            ServiceAging        = (int)aging.ServiceAging.TotalDays;
            M2MAging            = (int)aging.M2mAging.TotalDays;
            OrderAging          = (int)aging.OrderAging.TotalDays;

            var storage         = configuration.GetDataStorageConfiguration();
            DataStorage         = storage.Mode == InternalDataStorage.Database;
        }
        /// <summary>
        /// Returns All no matter which values actually differed from the defaults.
        /// </summary>
        public async Task<ConfigChangeType> RestoreDefaultsAsync(IConfigurationAdapter configuration)
        {
            await configuration.ResetAsync();

            Init(configuration);
            return ConfigChangeType.All;
        }
        /// <summary>
        /// Each section is checked on its own and its flag is OR-ed in. For example, a changed
        /// language and log level return Language | LogLevel, and no differences return None.
        /// </summary>
        public ConfigChangeType Update(IConfigurationAdapter configuration, JalvorioConfig newConfig)
        {
            var changedType = ConfigChangeType.None;
            #region "Authentication"
            if (AuthenticationLevel != newConfig.AuthenticationLevel)
            {
                AuthenticationLevel = newConfig.AuthenticationLevel;
                configuration.GetRuntimeConfiguration().AuthenticationLevel = AuthenticationLevel;
                changedType |= ConfigChangeType.Authentication;
            }
            #endregion

            #region "Aging"
            // The four aging values are handled as one group: if any one differs, all four are
            // rewritten and a single Aging flag is set.
            if (DataAging != newConfig.DataAging ||
                ServiceAging != newConfig.ServiceAging ||
                OrderAging != newConfig.OrderAging ||
                M2MAging != newConfig.M2MAging)
            {
                DataAging = newConfig.DataAging;
                ServiceAging = newConfig.ServiceAging;
                OrderAging = newConfig.OrderAging;
                M2MAging = newConfig.M2MAging;

                // The values go back as whole days, so any fractional part from the original
                // configuration is lost once this section is written.
                configuration.GetAgingConfiguration().DataAging     = TimeSpan.FromDays(DataAging);
                configuration.GetAgingConfiguration().OrderAging    = TimeSpan.FromDays(OrderAging);
                configuration.GetAgingConfiguration().M2mAging      = TimeSpan.FromDays(M2MAging);
                configuration.GetAgingConfiguration().ServiceAging  = TimeSpan.FromDays(ServiceAging);
                changedType                                         |= ConfigChangeType.Aging;

            }
            #endregion

            #region "Data Storage"
            if (DataStorage != newConfig.DataStorage)
            {
                DataStorage = newConfig.DataStorage;
                // Turning storage off writes InMemory, not the previous non-database mode.
                configuration.GetDataStorageConfiguration().Mode =
                    DataStorage ? InternalDataStorage.Database : InternalDataStorage.InMemory;
                changedType |= ConfigChangeType.DataStorage;
            }
            #endregion

            #region "Language"
            if (Language != newConfig.Language)
            {
                Language = newConfig.Language;
                configuration.GetRuntimeConfiguration().Language = Language;
                changedType |= ConfigChangeType.Language;
            }
            #endregion

            #region "LogLevel"
            if (LogLevel != newConfig.LogLevel)
            {
                LogLevel = newConfig.LogLevel;
                // Stored as the enum name, the same form GetLogLevel reads back in Init.
                configuration.GetRuntimeConfiguration().LogLevel = LogLevel.ToString();
                changedType |= ConfigChangeType.LogLevel;
            }
            #endregion

            #region "NonUnicode Encoding"
            if (NonUnicodeEncoding != newConfig.NonUnicodeEncoding)
            {
                NonUnicodeEncoding = newConfig.NonUnicodeEncoding;
                // May throw here, after earlier sections have already been applied to both this
                // instance and the adapter.
                configuration.GetRuntimeConfiguration().NonUnicodeEncoding = Encoding.GetEncoding(NonUnicodeEncoding);
                changedType |= ConfigChangeType.NonUnicodeEncoding;
            }
            #endregion

            #region Role
            if (Role != newConfig.Role)
            {
                Role = newConfig.Role;
                configuration.GetRuntimeConfiguration().Role = Role;
                changedType |= ConfigChangeType.Role;
            }
            #endregion

            #region TimeSyncMode
            if (SyncMode != newConfig.SyncMode)
            {
                SyncMode = newConfig.SyncMode;
                configuration.GetTimesyncConfiguration().SyncMode = SyncMode;
                changedType |= ConfigChangeType.TimeSync;
            }
            #endregion

            return changedType;
        }

        /// <summary>
        /// Maps known names to levels. Anything else, including null or a different casing such as
        /// "debug", falls back to Information.
        /// </summary>
        private static LogLevel GetLogLevel(string level)
        {
            return level switch
            {
                "Trace"         => LogLevel.Trace,
                "Debug"         => LogLevel.Debug,
                "Information"   => LogLevel.Information,
                "Warning"       => LogLevel.Warning,
                "Error"         => LogLevel.Error,
                _               => LogLevel.Information,
            };
        }
    }
}

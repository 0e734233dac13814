/*
 * Defines the user-scoped settings as typed properties over the ApplicationSettingsBase store.
 * Each property reads and writes its value through the indexer under its own name, and the
 * attribute on each one gives the value used until the user changes it. Changes stay in memory
 * until the settings are saved.
 */
using System;
using System.Configuration;

namespace LE2.Properties
{
    // The application settings (user scope, kept by .NET in the user's config file): read and written by
    // ConsoleViewManager (preferences, recent projects, backups, run at startup, the last save date the licence
    // rollback guard reads) and GeneralConfigControl (output rate, simulation multiplier).
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// A single shared instance, wrapped by Synchronized so that calls from several threads go
        /// through one lock.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        // DMX frames sent per second
        [UserScopedSetting]
        [DefaultSettingValue("40")]
        public int outputRate
        {
            // The store converts the default text to the property type, so the cast gets 40 until
            // a value has been saved.
            get { return (int)this["outputRate"]; }
            set { this["outputRate"] = value; }
        }

        // simulation steps per output frame
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int simulationMultiplier
        {
            get { return (int)this["simulationMultiplier"]; }
            set { this["simulationMultiplier"] = value; }
        }

        /// <summary>
        /// Starts as true for a user with no saved settings.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool isNewInstall
        {
            get { return (bool)this["isNewInstall"]; }
            set { this["isNewInstall"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string modelPreferences
        {
            get { return (string)this["modelPreferences"]; }
            set { this["modelPreferences"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string lastProjectDir
        {
            get { return (string)this["lastProjectDir"]; }
            set { this["lastProjectDir"] = value; }
        }

        /// <summary>
        /// The default text parses to DateTime.MinValue, which is what the value reads as before
        /// any save.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0001-01-01T00:00:00")]
        public DateTime savedDate
        {
            get { return (DateTime)this["savedDate"]; }
            set { this["savedDate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool checkForUpdate
        {
            get { return (bool)this["checkForUpdate"]; }
            set { this["checkForUpdate"] = value; }
        }

        /// <summary>
        /// Held as a single string, and this class does not split it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string recentProjects
        {
            get { return (string)this["recentProjects"]; }
            set { this["recentProjects"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool runAtStartup
        {
            get { return (bool)this["runAtStartup"]; }
            set { this["runAtStartup"] = value; }
        }

        /// <summary>
        /// A free string; only its default is set here.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("normal")]
        public string runAtStartupMode
        {
            get { return (string)this["runAtStartupMode"]; }
            set { this["runAtStartupMode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool saveBackups
        {
            get { return (bool)this["saveBackups"]; }
            set { this["saveBackups"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string backupsDir
        {
            get { return (string)this["backupsDir"]; }
            set { this["backupsDir"] = value; }
        }
    }
}

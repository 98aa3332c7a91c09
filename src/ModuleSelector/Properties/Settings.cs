/*
 * Holds the user-scoped settings of the module selector and terminal, each read and written
 * through the ApplicationSettingsBase indexer by property name, with its DefaultSettingValue used
 * until a value is saved. A single shared instance is reached through Default. SettingsScreen and
 * InternalController set its properties and call Save to persist them. The text settings keep
 * lists and maps as plain strings, which SettingsScreen parses.
 */
using System;
using System.Configuration;

namespace Renmeza.Torridon.ModuleSelector.Properties
{
    /// <summary>
    /// The user's saved settings. Lists are kept as text, one entry a line; aliases and the last
    /// scan per product as "key=value" lines.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access to its settings is synchronized across
        /// threads, and every caller goes through this one instance, so a value set anywhere is
        /// seen everywhere before Save.
        /// </summary>
        private static Settings mDefault = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return mDefault; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AdvancedMode
        {
            // Each getter casts the stored object back, and the indexer key must match a defined
            // setting name exactly or the lookup fails.
            get { return (bool)this["AdvancedMode"]; }
            set { this["AdvancedMode"] = value; }
        }

        /// <summary>
        /// The connection types to scan, one CommsType name a line; empty until the defaults are set.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ConnectionPreferences
        {
            get { return (string)this["ConnectionPreferences"]; }
            set { this["ConnectionPreferences"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LanAddresses
        {
            get { return (string)this["LanAddresses"]; }
            set { this["LanAddresses"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Favourites
        {
            get { return (string)this["Favourites"]; }
            set { this["Favourites"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Aliases
        {
            get { return (string)this["Aliases"]; }
            set { this["Aliases"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Daily")]
        public UpdateCheckerFrequency UpdateFrequency
        {
            // When nothing has been saved, the default text "Daily" is converted to the
            // UpdateCheckerFrequency member of that name.
            get { return (UpdateCheckerFrequency)this["UpdateFrequency"]; }
            set { this["UpdateFrequency"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastProductScans
        {
            // Lines are "product=timestamp", written by SettingsScreen.SetLastScanForProduct in
            // the invariant sortable form.
            get { return (string)this["LastProductScans"]; }
            set { this["LastProductScans"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool KeepOnTop
        {
            get { return (bool)this["KeepOnTop"]; }
            set { this["KeepOnTop"] = value; }
        }
    }
}

using AfwPubSubService.Models;
using System;
using System.Configuration;
using System.Reflection;

namespace AfwPubSubService.Helpers
{
    /// <summary>
    /// Helper for loading configuration.
    /// </summary>
    class Settings
    {
        /// <summary>
        /// Loads configuration.
        /// </summary>
        public static void LoadConfig()
        {
            // Any exception aborts the remaining properties and skips the save; values already
            // applied stay in effect.
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                foreach (var propertyName in AppConstants.ConfigProperties)
                {
                    LoadConfig(config, propertyName);
                }
                // Saves only modified sections, so keys added for missing properties are written
                // back with their defaults.
                config.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Loads config value
        /// </summary>
        /// <param name="config">config instance</param>
        /// <param name="propertyName">property name</param>
        internal static void LoadConfig(Configuration config, string propertyName)
        {
            // Each name must be a public static property of AppConstants; otherwise this is null
            // and the whole load stops.
            PropertyInfo appConstProperty = typeof(AppConstants).GetProperty(propertyName);
            if (config.AppSettings.Settings[propertyName] == null)
            {
                // A missing key is seeded from the current static value, which itself stays
                // unchanged.
                config.AppSettings.Settings.Add(propertyName, appConstProperty.GetValue(null).ToString());
            }
            else
            {
                // Types other than string, int and bool keep their static value even when the key
                // is present.
                if (appConstProperty.PropertyType.Equals(typeof(string)))
                {
                    appConstProperty.SetValue(null, config.AppSettings.Settings[propertyName].Value);
                }
                else if (appConstProperty.PropertyType.Equals(typeof(int)))
                {
                    // An unparsable value keeps the current one: "abc" for a property holding 30
                    // leaves 30.
                    appConstProperty.SetValue(null, GetIntValue(config.AppSettings.Settings[propertyName].Value, int.Parse(appConstProperty.GetValue(null).ToString())));
                }
                else if (appConstProperty.PropertyType.Equals(typeof(bool)))
                {
                    appConstProperty.SetValue(null, GetBoolValue(config.AppSettings.Settings[propertyName].Value, bool.Parse(appConstProperty.GetValue(null).ToString())));
                }
            }
        }
        /// <summary>
        /// gets the int value
        /// </summary>
        /// <param name="val"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int GetIntValue(string val, int defaultValue)
        {
            // Null, empty, non-numeric and out-of-range text such as "3000000000" all return
            // defaultValue.
            try
            {
                return int.Parse(val);
            }
            catch (Exception ex) { }
            return defaultValue;
        }
        /// <summary>
        /// Gets bool value
        /// </summary>
        /// <param name="val"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static bool GetBoolValue(string val, bool defaultValue)
        {
            try
            {
                return bool.Parse(val);
            }
            catch (Exception ex) { }
            return defaultValue;
        }

    }
}

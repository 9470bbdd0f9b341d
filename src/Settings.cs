/*
 * Registers the plugin's seven settings with the settings service it is given, each with a display
 * name, a default value, a data type and a validation delegate. It returns that same service so
 * the caller keeps working on one object. The IP, port and timeout validators reject a value by
 * throwing ArgumentException with a message for the user, and return true otherwise.
 */
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;

using System;
using System.Linq;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    internal static class Settings
    {
        /// <summary>
        /// The settings are added in the order shown to the service passed in, and that same
        /// instance is returned rather than a new one.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The description setting's validator returns false for every value, unlike the other
            // settings, whose validators return true.
            settingsService.AddSetting(new Setting(SettingType.PluginDescription, "Plugin Description", "Verifone Nordic communicates through a local library and can use WiFi, Moblie Data or Bluetooth for connection to the terminal", DataType.String, value => false, true, false, true));
            settingsService.AddSetting(new Setting(SettingType.MerchantID, "Merchant ID", "123ABC", DataType.String, ValidateMerchantId, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.EcrVersion, "Software Version", "1.2.4 build 8", DataType.String, ValidateString, false, false, false));
            settingsService.AddSetting(new Setting(SettingType.EcrName, "Software Name", "MyEcrSoftware", DataType.String, ValidateString, false, false, false));
            settingsService.AddSetting(new Setting(SettingType.EcrManufacturer, "Software Manufacturer", "My Company inc.", DataType.String, ValidateString, false, false, false));
            settingsService.AddSetting(new Setting(SettingType.EcrGlobalUniqueID, "Serial Number", "MyGlobalUniqueEcrID: 132-456-789", DataType.String, ValidateString, false, false, false));
            settingsService.AddSetting(new Setting(SettingType.Password, "Password", "1234", DataType.String, ValidateString, true, false, false));
            return settingsService;
        }

        private static bool ValidateIP(object value)
        {
            Logger.Log(LoggingLevel.Debug, "Validating IP address");
            // A null value throws NullReferenceException here, before the emptiness check runs.
            var ipAdress = value.ToString();
            if (string.IsNullOrWhiteSpace(ipAdress))
                throw new ArgumentException($"IP address can't be empty.");

            var split = ipAdress.Split('.');
            if (split.Length != 4)
                throw new ArgumentException($"IP address needs to be four integer values (0..254), separated by dots.");

            if (!split.All(r => byte.TryParse(r, out var result)))
                throw new ArgumentException($"IP address needs to be four integer values (0..254), separated by dots.");
            return true;
        }
        private static bool ValidatePort(object value)
        {
            Logger.Log(LoggingLevel.Debug, "Validate Port");
            if (!int.TryParse(value.ToString(), out var portNumber))
                throw new ArgumentException($"Port has to be an integer value.");

            // Together with the next check, this accepts only 1 through 65535. "0" is rejected
            // here, "65536" by the upper bound, and "8080" passes.
            if (portNumber <= 0)
                throw new ArgumentException($"Port can't be a negative number.");

            if (portNumber > ushort.MaxValue)
                throw new ArgumentException($"Port can't be bigger than {ushort.MaxValue}.");

            return true;
        }
        private static bool ValidateTimeout(object value)
        {
            Logger.Log(LoggingLevel.Debug, "Validate Timeout");
            if(!int.TryParse(value.ToString(), out var timeout))
                throw new ArgumentException($"Timeout has to be an integer value.");

            // Zero is accepted, and only values below it are rejected.
            if (timeout < 0)
                throw new ArgumentException($"Timeout can't be a negative number.");

            return true;

        }
        /// <summary>
        /// Accepts anything, including null, because the argument is never read; ValidateVersion
        /// and ValidateString behave the same way.
        /// </summary>
        private static bool ValidateMerchantId(object value)
        {
            return true;
        }

        private static bool ValidateVersion(object value)
        {
            return true;
        }

        private static bool ValidateString(object value)
        {
            return true;
        }

    }
}

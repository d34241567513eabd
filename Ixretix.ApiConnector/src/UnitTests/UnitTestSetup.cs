using System;
using System.Configuration;

namespace Ixretix.ApiConnector.UnitTests
{
    /// <summary>
    /// Settings for the live-server fixture.
    /// </summary>
    internal static class UnitTestSetup
    {
        /// <summary>
        /// Writes the connector's AppSettings (IxretixApi, ClientTimeout, ChunkSize) into the test's config
        /// file where they are missing and reloads the section, so the connector reads them.
        /// </summary>
        internal static void MockConfigFileAppSettings()
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            AddIfMissing(config, "IxretixApi", "http://localhost/gsportal");
            AddIfMissing(config, "ClientTimeout", "0");
            AddIfMissing(config, "ChunkSize", "1048576");
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static void AddIfMissing(Configuration config, string key, string value)
        {
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
        }
    }
}

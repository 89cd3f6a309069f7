/*
 * Reads named settings from the Azure role configuration when running under a role, otherwise from
 * the local config file; the source is chosen once per process.
 */
namespace website_mvc.Code
{
    using System.Configuration;
    using Microsoft.WindowsAzure.ServiceRuntime;

    public static class CloudSettingsResolver
    {
        private static bool inCloud;
        static CloudSettingsResolver()
        {
            // Checked once, so every later lookup uses the same source.
            inCloud = RoleEnvironment.IsAvailable;
        }

        public static string GetConnectionString(string name)
        {
            // Locally, a name with no connection string entry gives a null section, so reading
            // ConnectionString throws.
            return inCloud ? RoleEnvironment.GetConfigurationSettingValue(name) : ConfigurationManager.ConnectionStrings[name].ConnectionString;
        }

        public static string GetConfigSetting(string name)
        {
            return inCloud ? RoleEnvironment.GetConfigurationSettingValue(name) : ConfigurationManager.AppSettings[name];
        }
    }
}

namespace website_mvc.Code
{
    using System.Configuration;
    using Microsoft.WindowsAzure.ServiceRuntime;

    public static class CloudSettingsResolver
    {
        private static bool inCloud;
        static CloudSettingsResolver()
        {
            inCloud = RoleEnvironment.IsAvailable;
        }

        public static string GetConnectionString(string name)
        {
            var s = inCloud? RoleEnvironment.GetConfigurationSettingValue(name) : ConfigurationManager.ConnectionStrings[name].ConnectionString;
            return s;
        }

        public static string GetConfigSetting(string name)
        {
            var s = inCloud ? RoleEnvironment.GetConfigurationSettingValue(name) : ConfigurationManager.AppSettings[name];
            return s;
        }
    }
}

// Stand-in for the Windows Azure role runtime: reads the ServiceConfiguration.cscfg named by ROLE_CONFIGURATION.
namespace Microsoft.WindowsAzure.ServiceRuntime
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    public static class RoleEnvironment
    {
        public static bool IsAvailable
        {
            // True whenever ROLE_CONFIGURATION is set; Azure's version reports whether the code
            // runs in a role.
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ROLE_CONFIGURATION")); }
        }

        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            var setting = XDocument.Load(Environment.GetEnvironmentVariable("ROLE_CONFIGURATION")).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Setting" && (string)e.Attribute("name") == configurationSettingName);
            if (setting == null)
            {
                throw new ArgumentException("Unknown configuration setting: " + configurationSettingName);
            }

            return (string)setting.Attribute("value");
        }
    }
}

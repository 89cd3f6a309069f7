/*
 * Reads string settings from the Azure role environment. Both methods throw
 * InvalidOperationException when no role environment is available. The instance method lets lookup
 * exceptions propagate to the caller.
 */
using System;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace OpenData.Services
{
    public class AzureConfigurationService : IConfigurationService
    {
        public string GetConfigValue(string key)
        {
            if (!RoleEnvironment.IsAvailable)
            {
                throw new InvalidOperationException("The application is not running in a Windows Azure deployment");
            }

            return RoleEnvironment.GetConfigurationSettingValue(key);
        }

        /// <summary>
        /// Static variant: any exception from the lookup itself yields null, but a missing role
        /// environment still throws.
        /// </summary>
        public static string GetCloudConfigValue(string key)
        {
            if (!RoleEnvironment.IsAvailable)
            {
                throw new InvalidOperationException("The application is not running in a Windows Azure deployment");
            }

            try
            {
                return RoleEnvironment.GetConfigurationSettingValue(key);
            }
            catch
            {
                return null;
            }
        }
    }
}

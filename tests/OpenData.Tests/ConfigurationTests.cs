/*
 * Checks the configuration services with and without role settings. OutsideAzure clears the
 * process-wide ROLE_CONFIGURATION variable, which the RoleEnvironment stub reads, for the span of
 * one action and then restores it. That shared variable is why test parallelization is switched
 * off for the whole assembly.
 */
using System;
using OpenData.Services;
using website_mvc.Code;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenData.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void AzureConfigurationServiceReadsTheRoleSettingsAndThrowsOutsideAzure()
        {
            var service = new AzureConfigurationService();
            Assert.Equal("http://127.0.0.1:18081/v1/", service.GetConfigValue("BaseDataServiceUrl"));
            // With the variable set, the role value comes back; once it is cleared, the same
            // service instance throws InvalidOperationException.
            OutsideAzure(() => Assert.Throws<InvalidOperationException>(() => service.GetConfigValue("BaseDataServiceUrl")));
        }

        [Fact]
        public void GetCloudConfigValueIsNullForAMissingSetting()
        {
            Assert.Null(AzureConfigurationService.GetCloudConfigValue("Missing"));
        }

        [Fact]
        public void CloudSettingsResolverReadsTheConfigFileOutsideTheCloud()
        {
            OutsideAzure(() =>
                {
                    Assert.Equal("http://127.0.0.1:18081/v1/", CloudSettingsResolver.GetConfigSetting("BaseDataServiceUrl"));
                    Assert.Equal("Endpoint=http://127.0.0.1:18081/v1/", CloudSettingsResolver.GetConnectionString("DataServiceConnection"));
                });
        }

        private static void OutsideAzure(Action action)
        {
            var roleConfiguration = Environment.GetEnvironmentVariable("ROLE_CONFIGURATION");
            Environment.SetEnvironmentVariable("ROLE_CONFIGURATION", null);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a failing assertion still puts the old value back.
                Environment.SetEnvironmentVariable("ROLE_CONFIGURATION", roleConfiguration);
            }
        }
    }
}

/*
 * Contract for looking up a configuration value as a string by key.
 */
namespace OpenData.Services
{
    public interface IConfigurationService
    {
        string GetConfigValue(string key);
    }
}

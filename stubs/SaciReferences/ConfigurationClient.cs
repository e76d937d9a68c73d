// Stand-in for the SaciReferences library: configuration values read from the appSettings.
using System.Configuration;

namespace SaciReferences.ConfigurationServices
{
    public class ConfigurationClient
    {
        /// <summary>
        /// The appSettings value of key; the application and section names are not used.
        /// </summary>
        public string GetValue(string application, string section, string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}

/*
 * Returns the appSettings value for a key; a missing key gives null.
 */
using System.Configuration;

namespace Garnoto.Helpers
{
    public class ConfigHelper
    {
        public string Get(string key)
        {
            return ConfigurationManager.AppSettings.Get(key);
        }
    }
}

// Stand-in for the eDocument forms engine (eDocument.Viewer): the "eDocument" configuration
// section (where the core server is) and the factory of service clients.
using System.Configuration;
using System.Reflection;

namespace eDocument.Core.Services
{
    /// <summary>
    /// &lt;section name="eDocument" type="eDocument.Core.Services.Config, eDocument.Viewer" /&gt; with
    /// &lt;eDocument&gt;&lt;server url="..." matchVersion="false" /&gt;&lt;/eDocument&gt;.
    /// </summary>
    public class Config : ConfigurationSection
    {
        [ConfigurationProperty("server")]
        public ServerElement Server
        {
            get { return (ServerElement)this["server"]; }
        }
    }

    public class ServerElement : ConfigurationElement
    {
        [ConfigurationProperty("url")]
        public string Url
        {
            get { return (string)this["url"]; }
        }

        /// <summary>Whether the client refuses a server of another version.</summary>
        [ConfigurationProperty("matchVersion", DefaultValue = false)]
        public bool MatchVersion
        {
            get { return (bool)this["matchVersion"]; }
        }
    }

    public static class ServiceFactory
    {
        /// <summary>
        /// A client of the server at the URL (the in-process server works over the same data as
        /// CoreService.Default); with matchVersion, one whose version differs from the client's is refused.
        /// </summary>
        public static CoreService GetService(string url, bool matchVersion)
        {
            var service = new CoreService(url, Settings.DataPath, Settings.InstancePath);
            if (matchVersion)
            {
                var client = typeof(ServiceFactory).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                var server = service.GetServerVersion();
                if (!server.IsSuccess || server.InformationalVersion != client)
                    throw new ConfigurationErrorsException("The eDocument server at " + url + " is not of version " + client + ".");
            }
            return service;
        }
    }
}

/*
 * Debug pages that write plain text and HTML straight into the response: a link menu, a session
 * reset, the configured service URL and a table of loaded assemblies with their versions. Each
 * action writes its own result first and then calls Index, so the menu always follows the result.
 * ServerUrl is the exception: when the config section is missing it returns early and shows no
 * menu. All output comes from successive RenderText calls, so the order of the calls is the order
 * on the page.
 */
using System;
using System.Configuration;
using System.Linq;
using Castle.MonoRail.Framework;
using eDocument.Core.Services;
using eDocument.Core.Services.Service;
using System.Collections.Generic;
using System.Reflection;
using Brevity;

namespace Garnoto.Controllers
{
	public class DebugController : SmartDispatcherController
	{
	    public void Index()
	    {
            // The {0} placeholders all receive the application path, so each link resolves under
            // the site's virtual directory.
            RenderText(@"<ol>
	<li><a href='{0}/Debug/ClearSession'>Clear session</a></li>
	<li><a href='{0}/Debug/ServerUrl'>Show eDocument Server URL</a></li>
	<li><a href='{0}/Debug/Assemblies'>Show assembly versions</a></li>
</ol>
".FormatWith(Context.ApplicationPath));
	    }

	    public void ClearSession()
	    {
            // The count is read before Clear so the message can report how many objects were
            // removed. The second count, read after clearing, shows what is left.
            var sessionSize = Session.Count;
            Session.Clear();
            RenderText("Fjernet {0} objekter fra session. Session har nå {1} objekter.", sessionSize, Session.Count);
			Index();
	    }

	    public void ServerUrl()
	    {
	        // The cast with as gives null both when the section is absent and when it is of
	        // another type, and both cases take the early return.
	        var config = ConfigurationManager.GetSection("eDocument") as Config;
            if (config == null)
            {
                RenderText("Kan ikke oppgi URL. Finner ikke config section med navn 'eDocument'.");
                return;
            }

            var service = ServiceFactory.GetService(config.Server.Url, config.Server.MatchVersion);
            RenderText("URL: '{0}'", service.Url);
			Index();
	    }

	    public void Assemblies()
	    {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
	        var primaryAssemblies = new List<Assembly>();
            var secondaryAssemblies = new List<Assembly>();
	        // Assemblies go into one of two groups by name prefix. The StartsWith test is
	        // case-sensitive, so a name with a lowercase prefix lands in the secondary group.
	        foreach (var assembly in assemblies)
	        {
	            var name = assembly.GetName().Name;
	            if (name.StartsWith("eDocument") || name.StartsWith("Kommune"))
	            {
	                primaryAssemblies.Add(assembly);
	            }
	            else
	            {
	                secondaryAssemblies.Add(assembly);
	            }
	        }

	        // Writes one table per group, sorted by full name. The version cell falls back from
	        // informational version to assembly version to file version. When none exists, the row
	        // has only the name cell.
	        Action<List<Assembly>> printDetail = delegate(List<Assembly> assemblyList)
	        {
                RenderText("<table>");
                foreach (var assembly in assemblyList.OrderBy(_ => _.FullName))
                {
                    RenderText("<tr>");
                    RenderText("<td>{0}</td>", assembly.GetName().Name);
                    try
                    {
                        var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                        if (infoVersion != null)
                        {
                            RenderText("<td>{0}</td>", infoVersion.InformationalVersion);
                        }
                        else
                        {
                            var version = assembly.GetName().Version;
                            if (version != null)
                            {
                                RenderText("<td>{0} (assemblyVersion)</td>", version);
                            }
                            else
                            {
                                var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                                if (fileVersion != null)
                                    RenderText("<td>{0} (fileVersion)</td>", fileVersion.Version);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure reading attributes still produces a cell, holding the error
                        // messages, so one bad assembly does not abort the table.
                        RenderText("<td>{0}</td>", ex.GetAllMessages());
                    }

                    RenderText("</tr>");
                }
                RenderText("</table>");
	        };

            RenderText("<h1>Primary assemblies</h1>");
            printDetail(primaryAssemblies);
            RenderText("<h1>Secondary assemblies</h1>");
            printDetail(secondaryAssemblies);
	        Index();
	    }
	}
}

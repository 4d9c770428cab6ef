// Stand-in for Logira (Jira issue client): the fluent IssueBuilder and the noformat macro the portal uses.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using Logira.Model;

namespace Logira
{
    public interface IMacro
    {
        string Render();
    }

    /// <summary>Jira's {noformat} block, with an optional title.</summary>
    public class NoFormatMacro : IMacro
    {
        public string Title { get; set; }
        public string Contents { get; set; }

        public string Render()
        {
            var open = string.IsNullOrEmpty(Title) ? "{noformat}" : "{noformat:title=" + Title + "}";
            return open + "\n" + Contents + "\n{noformat}";
        }
    }

    public class IssueBuilder
    {
        private readonly IssueFields _fields = new IssueFields();
        private readonly StringBuilder _description = new StringBuilder();

        public IssueBuilder Project(string projectKey)
        {
            _fields.Project = projectKey;
            return this;
        }

        public IssueBuilder Summary(string summary)
        {
            // Jira keeps the summary on one line of at most 255 characters.
            summary = (summary ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            _fields.Summary = summary.Length > 255 ? summary.Substring(0, 255) : summary;
            return this;
        }

        /// <summary>Each call adds a paragraph to the description.</summary>
        public IssueBuilder Description(string description)
        {
            if (_description.Length > 0) _description.Append("\n\n");
            _description.Append(description);
            _fields.Description = _description.ToString();
            return this;
        }

        public IssueBuilder Description(Exception exception)
        {
            return Description(new NoFormatMacro { Title = exception == null ? "Exception" : exception.GetType().FullName, Contents = Convert.ToString(exception) });
        }

        public IssueBuilder Description<TMacro>(TMacro macro) where TMacro : class, IMacro
        {
            return Description(macro == null ? "" : macro.Render());
        }

        public EnvironmentBuilder Environment()
        {
            return new EnvironmentBuilder(this);
        }

        public VersionBuilder AffectsVersion()
        {
            return new VersionBuilder(this);
        }

        public Issue Create()
        {
            return Jira.CreateIssue(_fields);
        }

        internal void SetEnvironment(string environment) { _fields.Environment = environment; }

        internal void AddAffectsVersion(string version)
        {
            if (!string.IsNullOrEmpty(version) && !_fields.AffectsVersions.Contains(version)) _fields.AffectsVersions.Add(version);
        }
    }

    public class EnvironmentBuilder
    {
        private readonly IssueBuilder _builder;
        internal EnvironmentBuilder(IssueBuilder builder) { _builder = builder; }

        /// <summary>Describes the client of the given request, or of the current request when none is given.</summary>
        public IssueBuilder FromClient(HttpRequest request = null)
        {
            if (request == null && HttpContext.Current != null) request = HttpContext.Current.Request;
            if (request == null)
            {
                _builder.SetEnvironment("No client (no current request)");
                return _builder;
            }
            var sb = new StringBuilder();
            sb.Append("User-Agent: ").Append(request.UserAgent).Append('\n');
            sb.Append("Client address: ").Append(request.UserHostAddress).Append('\n');
            sb.Append("URL: ").Append(request.Url).Append('\n');
            sb.Append("Languages: ").Append(request.UserLanguages == null ? "" : string.Join(", ", request.UserLanguages));
            _builder.SetEnvironment(sb.ToString());
            return _builder;
        }
    }

    public class VersionBuilder
    {
        private readonly IssueBuilder _builder;
        internal VersionBuilder(IssueBuilder builder) { _builder = builder; }

        /// <summary>Adds the informational version (or else the version) of the assembly that calls this method.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IssueBuilder AssemblyInformationalVersion()
        {
            var assembly = Assembly.GetCallingAssembly();
            var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            _builder.AddAffectsVersion(attribute != null ? attribute.InformationalVersion : assembly.GetName().Version.ToString());
            return _builder;
        }
    }
}

// Stand-in for Logira (Jira issue client) and Jira itself: Jira.Configure/IsConfigured, and the local issue store
// (one JSON file per issue, keys <PROJECT>-1, <PROJECT>-2, ... in a folder).
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Logira.Model;
using Logira.Serializable;
using Newtonsoft.Json;

namespace Logira
{
    public static class Jira
    {
        private static readonly object Sync = new object();

        public static bool IsConfigured { get { return Url != null; } }
        public static string Url { get; private set; }
        public static string Username { get; private set; }

        /// <summary>
        /// Where the issues are kept: the url itself when it is a file: url or a local path, otherwise the appSetting
        /// "Logira.IssueFolder", otherwise App_Data/Jira under the application folder.
        /// </summary>
        public static string IssueFolder { get; private set; }

        public static void Configure(string url, string username, string password)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("url");
            Uri uri;
            string folder;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile) folder = uri.LocalPath;
            else if (Path.IsPathRooted(url)) folder = url;
            else folder = ConfigurationManager.AppSettings.Get("Logira.IssueFolder");
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Jira");
            Directory.CreateDirectory(folder);
            IssueFolder = folder;
            Username = username;
            Url = url;
        }

        /// <summary>Stores a new issue under the next free number of its project and returns it.</summary>
        internal static Issue CreateIssue(IssueFields fields)
        {
            if (!IsConfigured) throw new InvalidOperationException("Jira is not configured; call Jira.Configure first.");
            if (string.IsNullOrEmpty(fields.Project)) throw new InvalidOperationException("An issue needs a project key.");
            if (string.IsNullOrEmpty(fields.Summary)) throw new InvalidOperationException("An issue needs a summary.");
            var project = fields.Project = fields.Project.Trim().ToUpperInvariant();
            var pattern = new Regex("^" + Regex.Escape(project) + @"-(\d+)\.json$", RegexOptions.IgnoreCase);
            lock (Sync)
            {
                for (var attempt = 0; ; attempt++)
                {
                    var next = Directory.GetFiles(IssueFolder, project + "-*.json")
                        .Select(p => pattern.Match(Path.GetFileName(p)))
                        .Where(m => m.Success)
                        .Select(m => int.Parse(m.Groups[1].Value))
                        .DefaultIfEmpty(0).Max() + 1;
                    var key = project + "-" + next;
                    var record = new IssueFile { Key = key, Created = DateTime.Now, Reporter = Username, Fields = fields };
                    try
                    {
                        // CreateNew fails if another process took the number first; then the next one is tried.
                        using (var stream = new FileStream(Path.Combine(IssueFolder, key + ".json"), FileMode.CreateNew, FileAccess.Write))
                        using (var writer = new StreamWriter(stream))
                            writer.Write(JsonConvert.SerializeObject(record, Formatting.Indented));
                        return new Issue(key, fields);
                    }
                    catch (IOException) when (attempt < 10 && File.Exists(Path.Combine(IssueFolder, key + ".json")))
                    {
                    }
                }
            }
        }
    }

    /// <summary>A created issue.</summary>
    public class Issue
    {
        internal Issue(string key, IssueFields fields)
        {
            Key = key;
            Fields = fields;
        }

        public string Key { get; private set; }
        public IssueFields Fields { get; private set; }
    }
}

namespace Logira.Model
{
    using System.Collections.Generic;

    /// <summary>The fields of an issue as the builder collects them.</summary>
    public class IssueFields
    {
        public string Project { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Environment { get; set; }
        public List<string> AffectsVersions { get; set; } = new List<string>();
    }
}

namespace Logira.Serializable
{
    using System;
    using Logira.Model;

    /// <summary>An issue as stored in its file.</summary>
    public class IssueFile
    {
        public string Key { get; set; }
        public DateTime Created { get; set; }
        public string Reporter { get; set; }
        public IssueFields Fields { get; set; }
    }
}

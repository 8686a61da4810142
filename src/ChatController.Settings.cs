using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    // ══════════════════════════════════════════════════════════════════════
    // ChatController — options, approval mode, workspace and project context,
    // reading the panel's send message, and the positional panel posts.
    // ══════════════════════════════════════════════════════════════════════
    public sealed partial class ChatController
    {
        private static readonly Regex _hasExt = new Regex(@"[^.]\.[A-Za-z0-9]{1,10}$");
        private static readonly Regex _unsafeChars = new Regex(@"[\x00-\x1F<>:""/\\|?*]");
        // No default Authorization: OpenDocumentAsync sets the bearer on each request.
        private static readonly HttpClient _docHttp = new HttpClient();

        // The Tools > Options page is one object that the page edits in place, so the reference
        // taken once always shows the current values.
        private async Task<BrariBexOptionsPage> GetOptionsAsync()
        {
            if (_cachedOptions != null) return _cachedOptions;
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                return _cachedOptions = (_pkg as BrariBexPackage ?? BrariBexPackage.Instance).GetOptions();
            }
            catch (Exception e)
            {
                Log.Write("options: not read, defaults used: " + e.Message);
                return _cachedOptions ??= new BrariBexOptionsPage();
            }
        }

        // Keeps _client on the Options URL. The old client is not disposed: streams and
        // ride-outs in flight still hold it.
        private async Task SyncClientBaseAsync()
        {
            try
            {
                var url = (await GetOptionsAsync()).NormalizedBaseUrl;
                if (_client != null && string.Equals(_client.BaseUrl, url, StringComparison.OrdinalIgnoreCase)) return;
                _client = new BackendClient(url, TokenStore.Get());
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                BrariBexPackage.Instance?.RefreshSettings();
            }
            catch (Exception e) { Log.Write("client: the backend URL was not applied: " + e.Message); }
        }

        // The mode chosen in the panel, else the Options default.
        private static string ApprovalModeWire(BrariBexOptionsPage opts)
        {
            var chosen = GetPref(ApprovalModePrefKey);
            return chosen == "ask" || chosen == "auto" ? chosen : opts?.DefaultApprovalModeWire ?? "ask";
        }

        private void RememberApprovalMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim().ToLowerInvariant();
            if (mode == "ask" || mode == "auto") SetPref(ApprovalModePrefKey, mode);
        }

        private async Task<WorkspaceInfo> SafeWorkspaceAsync()
        {
            try { return await WorkspaceContext.GetAsync(_pkg); }
            catch (Exception e) { Log.Write("workspace: not read: " + e.Message); return null; }
        }

        internal static string ExtensionVersion => ReadVsixVersion();

        // The project's own rules for the agent: the first of these files that exists.
        private static string LoadProjectRules(string root)
        {
            try
            {
                foreach (var name in new[] { Path.Combine(".braribex", "rules.md"), "BRARIBEX.md", "AGENTS.md" })
                    if (File.Exists(Path.Combine(root, name))) return File.ReadAllText(Path.Combine(root, name), Encoding.UTF8);
            }
            catch (Exception e) { Log.Write("rules: not read: " + e.GetType().Name); }
            return null;
        }

        // A stable id of the project: its git origin (without credentials or .git) where it has
        // one, so it is the same on every machine; else its folder.
        private async Task<string> ProjectKeyAsync(string root)
        {
            string origin = null;
            try
            {
                var psi = new ProcessStartInfo("git", "-C \"" + root + "\" config --get remote.origin.url")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var git = Process.Start(psi)) origin = (await git.StandardOutput.ReadToEndAsync()).Trim().ToLowerInvariant();
            }
            catch (Exception e) { Log.Write("project key: git not run: " + e.GetType().Name); }
            if (string.IsNullOrEmpty(origin)) return HashKey(root.TrimEnd('\\', '/').ToLowerInvariant());
            origin = Regex.Replace(origin, @"^([a-z][a-z0-9+.\-]*://)[^@/]*@", "$1").TrimEnd('/');
            return HashKey(origin.EndsWith(".git", StringComparison.Ordinal) ? origin.Substring(0, origin.Length - 4) : origin);
        }

        // "true"/"false" as JSON or as text; anything else is null.
        private static bool? AsBool(JToken t)
        {
            if (t?.Type == JTokenType.Boolean) return (bool)t;
            return t?.Type == JTokenType.String && bool.TryParse((string)t, out var b) ? b : (bool?)null;
        }

        private static string[] AsStringArray(JToken t)
            => t is JArray a ? a.Select(Str).Where(s => !string.IsNullOrEmpty(s)).ToArray() : null;

        // Attached text files: a string as it is, or {name, text} under a header naming the file.
        private static string[] DocTexts(JToken t)
            => t is JArray a
                ? a.Select(d => Str(d) ?? (d is JObject o && Str(o["text"]) is string text ? "[attached file: " + Str(o["name"]) + "]\n" + text : null))
                   .Where(s => s != null).ToArray()
                : null;

        // The display name: the part after the last / or \.
        private static string ShortModel(string name)
        {
            if (name == null) return string.Empty;
            var shortName = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            return shortName.Length > 0 ? shortName : name;
        }

        private static readonly Dictionary<string, string[]> PostFieldNames = new Dictionary<string, string[]>
        {
            ["restore"] = new[] { "turns" },
            ["running"] = new[] { "running" },
            ["pending"] = new[] { "approval" },
            ["question"] = new[] { "question" },
            ["resumeOffer"] = new[] { "runId" },
            ["serverWait"] = new[] { "on", "text" },
            ["followRows"] = new[] { "rows", "stopped" },
            ["handBack"] = new[] { "texts" },
            ["notice"] = new[] { "text", "busy" },
            ["clear"] = new string[0],
            ["interruptedByRestart"] = new string[0],
        };

        /// <summary>A panel message whose fields are named by position from PostFieldNames.</summary>
        private void Post(string type, params object[] fields)
        {
            if (!PostFieldNames.TryGetValue(type, out var names) || fields.Length > names.Length)
                throw new ArgumentException("no field names for " + type + " with " + fields.Length + " values");
            var m = new Dictionary<string, object> { ["type"] = type };
            for (int i = 0; i < fields.Length; i++) m[names[i]] = fields[i];
            Post(m);
        }
    }
}

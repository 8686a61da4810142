using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// Error telemetry for the Visual Studio build. NEVER throws and NEVER disturbs the host.
    ///
    /// Base URL + token are Settings/Preferences-only via <see cref="Configure"/>; unset => no
    /// network. Always redacted before leaving the process. Bounded (message/stack truncated, dedupe 1 min).
    ///
    /// Outbox (spool-then-send): every event that cannot be delivered right now
    /// (network down, VS offline, receiver down) is appended to a single JSON-Lines spool at
    /// <c>%LOCALAPPDATA%\BrariBex\pending-reports.json</c> (bounds: 50 records / 1 MiB). The
    /// host flushes the spool once per session (see <see cref="FlushAsync"/>),
    /// rewriting it in place and deleting it when empty.
    /// A per-event success expectation is forbidden.
    /// </summary>
    internal static class ErrorReporter
    {
        private const string App = "visualstudio";
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, DateTime> Recent = new Dictionary<string, DateTime>();
        private static readonly object SpoolGate = new object();

        // Spool bounds.
        private const int MaxRecords = 50;
        private const long MaxBytes = 1024 * 1024; // 1 MiB

        private static Func<string> _baseUrl = () => null;
        private static Func<string> _token = () => null;
        private static string _version = string.Empty; // from extension.vsixmanifest, never AssemblyVersion

        /// <summary>Ambient guard: code running inside the delivery pipeline must swallow, not report.</summary>
        [ThreadStatic] private static bool _reporting;

        public static void Configure(Func<string> baseUrl, Func<string> token)
        {
            // A null delegate is replaced by one returning null, so later calls never need a null
            // check and reporting stays dormant.
            _baseUrl = baseUrl ?? (() => null);
            _token = token ?? (() => null);
            // The version is read once here; until Configure runs, payloads carry an empty
            // app_version.
            _version = ManifestVersion();
        }

        /// <summary>
        /// Reads Version from the packaged extension.vsixmanifest (VSSDK Identity element)
        /// next to the assembly, not AssemblyInfo, which is 0.0.0.0 by design.
        /// </summary>
        internal static string ManifestVersion()
        {
            try
            {
                var dir = Path.GetDirectoryName(typeof(ErrorReporter).Assembly.Location) ?? string.Empty;
                var path = Path.Combine(dir, "extension.vsixmanifest");
                if (!File.Exists(path)) return string.Empty;
                var doc = XDocument.Load(path);
                // The match is on the local name only, so the manifest's XML namespace does not
                // matter.
                return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity")?.Attribute("Version")?.Value ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        // A single spool file under LocalAppData.
        private static string SpoolPath
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariBex");
                return Path.Combine(folder, "pending-reports.json");
            }
        }

        // === redaction — ordered rules ===
        //   (URL user-info, Bearer <token>, credential prefixes,
        //    ?token=/api_key=/access_token=/password=..., /home/<user> and Windows C:\Users\<user> -> ~)
        private static readonly Tuple<Regex, string>[] Rules = new Tuple<Regex, string>[]
        {
            Tuple.Create(new Regex(@"([a-zA-Z][a-zA-Z0-9+.\-]*://)[^/\s:@]+:[^/\s@]+@", RegexOptions.Compiled),
                "$1«redacted»@"),
            Tuple.Create(new Regex(@"(Bearer\s+)[A-Za-z0-9._~+/\-]{8,}=*", RegexOptions.IgnoreCase | RegexOptions.Compiled),
                "$1«redacted»"),
            Tuple.Create(new Regex(@"\b(sk-|ghp_|gho_|github_pat_|xox[baprs]-)[A-Za-z0-9_\-]{10,}", RegexOptions.Compiled),
                "«redacted»"),
            Tuple.Create(new Regex(@"([?&](?:api[_-]?key|access[_-]?token|token|secret|password|pwd)=)[^&\s]+", RegexOptions.IgnoreCase | RegexOptions.Compiled),
                "$1«redacted»"),
            Tuple.Create(new Regex(@"(/home/|/Users/)[^/\\\s""',:;]+", RegexOptions.Compiled),
                "$1~"),
            Tuple.Create(new Regex(@"([A-Za-z]:[\\/]{1,2}Users[\\/]{1,2})[^\\/\s""',:;]+", RegexOptions.IgnoreCase | RegexOptions.Compiled),
                "$1~"),
        };

        public static string Redact(string s)
        {
            // Null becomes empty, so callers always get a non-null string.
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            // Rules run in order and each works on the previous result. On any regex failure the
            // original text is returned, not a partly redacted one.
            try { var r = s; foreach (var rule in Rules) r = rule.Item1.Replace(r, rule.Item2); return r; }
            catch { return s; }
        }

        // === capture + hand-off ===

        public static void Report(Exception ex, string component = "extension", string op = "unknown", string severity = "error")
        {
            // A null exception, or a report raised during delivery on this thread, is ignored.
            if (ex == null || _reporting) return;
            try
            {
                var type = ex.GetType().Name;
                var message = Redact(ex.Message ?? string.Empty);
                var stack = Redact(ex.StackTrace ?? string.Empty);
                // Truncation happens after redaction, so a cut can never expose the unredacted
                // tail of a secret.
                if (message.Length > 4000) message = message.Substring(0, 4000);
                if (stack.Length > 20000) stack = stack.Substring(0, 20000);

                // Dedupe key is app + exception type + op + the first 300 chars of the redacted stack, digits normalized.
                var topFrame = stack.Length > 300 ? stack.Substring(0, 300) : stack;
                // Digits are folded to 0 so line numbers and addresses don't split one crash into
                // many keys. For example, "line 42" and "line 57" both become "line 0".
                var key = $"{App}|{type}|{op}|{Regex.Replace(topFrame, @"\d+", "0")}";
                if (SeenRecently(key)) return;

                var json = BuildPayload(type, message, stack, component, op, severity);
                // Delivery runs off the caller's thread so a slow or down receiver never blocks
                // the host. The task is not awaited, and all its failures end in the spool or are
                // swallowed.
                Task.Run(() => DeliverOrSpoolAsync(json, key));
            }
            catch { /* never throw */ }
        }

        private static bool SeenRecently(string key)
        {
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                // Pruning runs only past 200 keys, so the map stays small without a sweep on every
                // call. If everything is still inside the window, the map is cleared, which can
                // let an earlier repeat through.
                if (Recent.Count > 200)
                {
                    foreach (var k in Recent.Where(kv => now - kv.Value > Window).Select(kv => kv.Key).ToList()) Recent.Remove(k);
                    if (Recent.Count > 200) Recent.Clear();
                }
                // A key outside the window is re-stamped below, so the next repeat is suppressed
                // for another minute from now.
                if (Recent.TryGetValue(key, out var at) && now - at < Window) return true;
                Recent[key] = now;
                return false;
            }
        }

        /// <summary>
        /// JSON string escaping WITHOUT a framework serializer: Visual Studio loads extensions
        /// against whatever Newtonsoft.Json version the host ships. Same wire shape either way.
        /// </summary>
        private static string JsonString(string s)
        {
            var b = new StringBuilder("\"");
            foreach (var c in s ?? string.Empty)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        private static string BuildPayload(string type, string message, string stack, string component, string op, string severity)
        {
            return "{"
                + "\"app\":" + JsonString(App) + ","
                + "\"app_version\":" + JsonString(_version) + ","
                + "\"os\":" + JsonString("windows") + ","
                + "\"component\":" + JsonString(component) + ","
                + "\"op\":" + JsonString(op) + ","
                + "\"exc_type\":" + JsonString(type) + ","
                + "\"message\":" + JsonString(message) + ","
                + "\"stack\":" + JsonString(stack) + ","
                + "\"severity\":" + JsonString(severity)
                + "}";
        }

        // === spool-then-send ===

        /// <summary>Deliver now; on failure OR an unconfigured inbox, spool so a later flush tries again.</summary>
        private static async Task DeliverOrSpoolAsync(string json, string key)
        {
            // Any false from DeliverAsync spools, including an unconfigured inbox.
            if (await DeliverAsync(json).ConfigureAwait(false) != false) return;
            Spool(json, key);
        }

        /// <summary>
        /// POST to the diagnostics inbox. False means NOT delivered and THE CALLER DECIDES
        /// (spool, or keep it in the spool); null means refused for good (dropped). An
        /// unconfigured inbox/token is "not delivered", never "delivered". ONE definition shared
        /// by <see cref="DeliverOrSpoolAsync"/> and <see cref="FlushAsync"/> — no second copy of this logic.
        /// </summary>
        private static async Task<bool?> DeliverAsync(string json)
        {
            var baseUrl = _baseUrl();
            var token = _token();
            // Unconfigured = dormant: the event is spooled. Nothing is ever lost to a missing
            // inbox; delivery simply waits for config.
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(token)) return false;
            try
            {
                // The thread-static flag makes Report return at once for any exception raised on
                // this thread while the post starts. Delivery failures therefore cannot start another
                // report. After the first await the rest may run on another thread, so the flag is
                // reset on this thread before it, and the finally resets it there.
                _reporting = true;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    // Each call creates its own client with a 15 s timeout; a timeout surfaces as
                    // an exception and returns false.
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    // TrimEnd avoids a double slash when the base URL ends with '/'.
                    var post = http.PostAsync($"{baseUrl.TrimEnd('/')}/api/diagnostics/client", content);
                    _reporting = false;
                    var resp = await post.ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode) return true;
                    // 401 could be a transient token rotation: treat like an outage (spool, retry
                    // next session). Other 4xx (a malformed/redacted_empty event) is final — don't
                    // spool garbage forever.
                    int code = (int)resp.StatusCode;
                    // A null return here means "stop retrying", not "delivered": other 4xx
                    // responses count as final and are dropped. 401 and every 5xx return false, so
                    // the caller spools the event or keeps it spooled.
                    return code != 401 && code < 500 ? (bool?)null : false; // retryable = spool and retry; final = drop
                }
            }
            catch { return false; }
            finally { _reporting = false; }
        }

        /// <summary>
        /// Append one JSON-Lines record. The file is a small JSON-Lines spool that we control
        /// fully (read back by substring in ExtractPayload) — this is the ONLY place a payload
        /// is serialized for the spool.
        /// </summary>
        private static void Spool(string json, string key)
        {
            try
            {
                lock (SpoolGate)
                {
                    var path = SpoolPath;
                    // The folder may not exist on first use.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var lines = ReadSpool();
                    // The same key as a pending record means the event is already waiting, so a second
                    // copy is not written. The match is a plain substring test against the envelope
                    // text this method writes.
                    if (lines.Any(l => l.Contains("\"__key\":" + JsonString(key)))) return; // already waiting
                    lines.Add("{\"__key\":" + JsonString(key) + ",\"payload\":" + json + "}");
                    while (lines.Count > MaxRecords) lines.RemoveAt(0); // bounds: drop oldest
                    while (lines.Sum(l => (long)l.Length) > MaxBytes && lines.Count > 1) lines.RemoveAt(0);
                    // The whole file is rewritten, so the bounds above hold after every append.
                    File.WriteAllLines(path, lines, Encoding.UTF8);
                }
            }
            catch { /* disk problem — never throw */ }
        }

        private static List<string> ReadSpool()
        {
            try
            {
                var path = SpoolPath;
                if (!File.Exists(path)) return new List<string>();
                return File.ReadAllLines(path, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>Pending record count (clearly labelled "pending" in the UI).</summary>
        public static int PendingCount() => ReadSpool().Count;

        /// <summary>
        /// Once per session: try to deliver every spooled event, keep whatever still
        /// fails, and rewrite the file in place (delete when empty). Returns how many were sent.
        /// </summary>
        public static async Task<int> FlushAsync()
        {
            // Without configuration the spool is left untouched, so pending events wait for a
            // later session.
            if (string.IsNullOrEmpty(_baseUrl()) || string.IsNullOrEmpty(_token())) return 0;
            var lines = ReadSpool();
            if (lines.Count == 0) return 0;

            var kept = new List<string>();
            int sent = 0;
            foreach (var line in lines)
            {
                // A spooled line is {"__key":...,"payload":{...}}. Re-wrap would lose our
                // envelope, so re-POST only the payload object.
                var payload = ExtractPayload(line);
                // An unreadable line is left out of the kept list and disappears when the file is
                // rewritten.
                if (payload == null) continue; // unreadable line: drop
                bool? ok;
                try { ok = await DeliverAsync(payload).ConfigureAwait(false); }
                catch { ok = false; }
                // Failed records keep their original envelope line, so their dedupe key survives
                // for Spool's check; refused ones are dropped and not counted.
                if (ok == true) sent++; else if (ok == false) kept.Add(line);
            }

            try
            {
                lock (SpoolGate)
                {
                    // Records spooled while the flush ran are kept as well.
                    kept.AddRange(ReadSpool().Except(lines));
                    // An empty result removes the file, so PendingCount reads zero.
                    if (kept.Count == 0) File.Delete(SpoolPath);
                    else File.WriteAllLines(SpoolPath, kept, Encoding.UTF8);
                }
            }
            catch { /* best-effort; the next flush retries whatever is still here */ }
            return sent;
        }

        /// <summary>Pull the payload object back out of a spool line (we wrote it there)
        /// without changing one payload field; returns null for a line we can't read.</summary>
        private static string ExtractPayload(string line)
        {
            try
            {
                var i = line.IndexOf("\"payload\":", StringComparison.Ordinal);
                if (i < 0) return null;
                // The payload is the last field of the envelope Spool writes, so everything after
                // "payload": is the object plus the envelope's closing brace.
                var json = line.Substring(i + "\"payload\":".Length).TrimEnd();
                // Only one trailing brace is removed. That leaves the payload's own closing brace
                // in place.
                if (json.EndsWith("}", StringComparison.Ordinal))
                    json = json.Substring(0, json.Length - 1); // strip the envelope's own '}'
                json = json.Trim();
                // Anything not starting with an object brace counts as unreadable.
                return json.StartsWith("{", StringComparison.Ordinal) ? json : null;
            }
            catch { return null; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// Wires the chat dialog to the backend: auth state (persisted token), the model catalog
    /// with live operator activity, health polling, and authenticated asking & editing.
    /// </summary>
    public sealed partial class ChatController
    {
        private readonly WebviewHost _host;
        private readonly Microsoft.VisualStudio.Shell.AsyncPackage _pkg;
        private BackendClient _client;
        private readonly Timer _sensorTimer;
        private readonly Timer _sessionTimer;
        private readonly Timer _usbTimer;
        private BrariBexOptionsPage _cachedOptions;
        internal const string TruncationMark = " [...truncated...] ";        // elision a clipped turn carries
        internal const int ConvTextBudget = 400_000;
        internal const string NotSentNotice = "earlier messages were not sent to this appliance";
        private volatile TranscriptCapability _transcriptCap;                // does this server keep a durable transcript?
        private string _convId;
        private bool _loaded;
        private string _storeKey;
        private string _storeRoot;
        private string _storeBase;
        private readonly string _accountAtOpen;
        private const string LegacyOwnerPref = "legacyConversationsOwner";
        private int _accountEpoch;
        private const string ModelPrefKey = "model";
        private const string DefaultModelEntry = "__default__";
        private string _selectedModel;
        private BoxKey _boxKey;
        private string _boxKeyFor;
        private CallJournal _journal;
        internal const string RunStillWorkingNotice = "A run is still working in this chat — stop it or wait for it to finish, then delete.";
        internal const string ServerWaitText = "The server is restarting — this task will continue.";
        internal const string BadAnswerText = "That answer does not fit this question. Choose again.";
        internal const string TaskGoneText = "The server did not pick this task back up within 3 minutes, so it has stopped. Send it again to start over.";
        internal const int PauseAttachMs = 15000;
        private int _approvesInFlight;
        private bool _signingIn;
        private string _storeLine;
        private string _storeLineSaid;
        internal const string GoneMeanwhile = "it is no longer saved here — another Visual Studio window may have deleted it.";
        internal const string SaveFailedLine = "Your conversations could not be saved just now — the folder they are kept in could not be written, or another Visual Studio window held the file. This chat is still here; it is saved once saving works again.";
        private bool _saveFailSaid;
        private Task _renewal;
        private const int NativeIdOk = 1;
        private const string ApprovalModePrefKey = "approvalMode";
        private string _sudoPw;
        private List<ConversationTurn> _history = new List<ConversationTurn>(); // the conversation so far
        private readonly HashSet<string> _seenNonces = new HashSet<string>();   // simulation findings already attached
        private readonly Dictionary<string, RunState> _runs = new Dictionary<string, RunState>();
        private readonly Dictionary<string, RunState> _leftRuns = new Dictionary<string, RunState>();
        private readonly Dictionary<string, FileStream> _claims = new Dictionary<string, FileStream>(StringComparer.Ordinal);
        private readonly SignOutHold _signOutHold = new SignOutHold();
        private readonly HashSet<string> _waitingFor = new HashSet<string>();
        private readonly HashSet<string> _knownRuns = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _interrupted = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _renewalGate = new object();

        public ChatController(WebviewHost host, Microsoft.VisualStudio.Shell.AsyncPackage pkg)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _pkg = pkg ?? throw new ArgumentNullException(nameof(pkg));
            _client = new BackendClient(BrariBexPackage.Instance?.BackendUrl ?? BrariBexOptionsPage.DefaultBaseUrl, TokenStore.Get());
            _convId = NewId();
            _accountAtOpen = AccountOf(TokenStore.Get());
            _sensorTimer = new Timer(s => _ = SensorTickAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));
            _sessionTimer = new Timer(s => _ = SessionTickAsync(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
            _usbTimer = new Timer(s => _ = UsbTickAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
        }

        public void Post(object msg)
        {
            _host.Post(msg);
        }

        // Only the conversation on screen receives the message.
        private void PostTo(string conv, object msg)
        {
            if (conv == _convId) Post(msg);
        }

        /// <summary>
        /// Clips text longer than cap to exactly cap characters: a head, the truncation mark, then
        /// a tail. With cap 200 the mark's 19 characters leave 181; the latest answer keeps a tail
        /// of 127 and a head of 54, an older one keeps a tail of 72 and a head of 109.
        /// </summary>
        internal static string ClipForHistory(string text, int cap, bool mostRecent)
        {
            if (text.Length <= cap) return text;
            // A cap shorter than the mark leaves a body of zero, so only the mark remains.
            var body = Math.Max(0, cap - TruncationMark.Length);
            // AwayFromZero keeps the split fixed at .5: a body of 5 gives an older answer a tail
            // of 2 and a head of 3.
            int tail = (int)Math.Round(body * (mostRecent ? 0.70 : 0.40), MidpointRounding.AwayFromZero); // the latest turn keeps more of its end
            int head = body - tail;
            // Trimming around the cut stops a space doubling up next to the mark's own spaces.
            return text.Substring(0, head).TrimEnd()
                   + TruncationMark
                   + text.Substring(text.Length - tail).TrimStart();
        }

        internal static string HistoryBlock(List<ConversationTurn> history)
        {
            // Only the last six turns go out, whatever the history's length.
            var sent = history.Skip(Math.Max(0, history.Count - 6)).ToList();
            // An empty history adds nothing to the request, not even the block's markers.
            if (sent.Count == 0) return string.Empty;
            // The last answer is the freshest turn, so when it has to be
            // clipped it keeps more of its end than older answers do.
            var lastAnswer = sent.FindLastIndex(h => h.Role != "user");
            // The index i counts within the six sent turns, matching lastAnswer, which was taken
            // from the same list.
            var lines = string.Join("\n", sent.Select((h, i) =>
            {
                var who = h.Role == "user" ? "User: " : "BrariBex: ";
                // Collapsing all whitespace to single spaces keeps each turn on one line after its
                // "User:" or "BrariBex:" prefix.
                var body = System.Text.RegularExpressions.Regex.Replace(h.Text ?? string.Empty, @"\s+", " ");
                // A prompt is cut at 400 characters with no mark; an answer is clipped to 200 with
                // the mark.
                if (h.Role == "user") { if (body.Length > 400) body = body.Substring(0, 400); }
                else body = ClipForHistory(body, 200, i == lastAnswer);
                return who + body;
            }));
            // The block is marked as background for the request, not the task.
            return "[recent conversation — background only, not the task]\n" + lines + "\n[/recent conversation]\n\n";
        }

        // What to keep about an answer: its text as given, never null.
        internal static string StoredAnswer(string answer)
            => answer ?? string.Empty;

        /// <summary>
        /// Drops the oldest turns until the kept text fits ConvTextBudget, but never below two
        /// turns, so the last two stay even when they alone exceed it. A null list comes back as
        /// null, and a list that already fits comes back as the same instance, not a copy.
        /// </summary>
        internal static List<ConversationTurn> BoundTurns(List<ConversationTurn> turns)
        {
            if (turns == null) return null;
            long total = 0;
            // A long total avoids overflow while summing many large turns; null turns and null
            // texts count as zero.
            foreach (var t in turns) total += (t?.Text ?? string.Empty).Length; // the cap counts what is kept
            int skip = 0;
            while (total > ConvTextBudget && turns.Count - skip > 2)
            {
                total -= (turns[skip]?.Text ?? string.Empty).Length; skip++;
            }
            return skip == 0 ? turns : turns.Skip(skip).ToList();
        }

        /// <summary>A fresh turn id: a GUID in its plain hyphenated form.</summary>
        internal static string NewTurnId() => Guid.NewGuid().ToString("D");

        /// <summary>The string, or null for anything else (a bool is not a
        /// receipt, even though JValue would call it one).</summary>
        internal static string Str(JToken t)
            => t != null && t.Type == JTokenType.String ? (string)t : null;

        /// <summary>
        /// A server-issued id that also round-trips back up: letters,
        /// digits, and . _ : -, starting with a letter or digit, at most 128
        /// characters. Anything else is null.
        /// </summary>
        internal static string TurnId(JToken t)
        {
            var s = Str(t);
            // The pattern allows 1 to 128 characters: one leading letter or digit, then up to 127
            // more.
            return s != null && System.Text.RegularExpressions.Regex.IsMatch(s, @"^[A-Za-z0-9][A-Za-z0-9_.:\-]{0,127}$")
                ? s
                : null;
        }

        /// <summary>
        /// The window's conversation clock: the latest remembered assistant
        /// turn, else the latest prompt's own turn id. Null when neither is
        /// known.
        /// </summary>
        internal static string ParentTurnId(List<ConversationTurn> history)
        {
            if (history == null || history.Count == 0) return null;
            var last = history[history.Count - 1];
            // An assistant turn with no id does not end the search; the id then comes from the
            // most recent prompt.
            if (last.Role == "assistant" && !string.IsNullOrEmpty(last.AssistantTurnId))
                return last.AssistantTurnId;
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (history[i].Role != "user") continue;
                // Only the newest prompt counts: when it has no client id, the result is null and
                // older prompts are not tried.
                return !string.IsNullOrEmpty(history[i].ClientTurnId) ? history[i].ClientTurnId : null;
            }
            return null;
        }

        /// <summary>
        /// Copies what the server returns for THIS question onto the answer.
        /// The per-conversation fields are taken only when the meta names
        /// this same conversation, so one conversation's ids are never
        /// written into another conversation's stored history.
        /// </summary>
        internal static ConversationTurn WithReceipt(ConversationTurn answer, JObject final,
            JObject meta, string conv)
        {
            // These ids are overwritten every time; a missing or malformed field clears them to
            // null.
            answer.AssistantTurnId = TurnId(final?["assistant_turn_id"]);
            answer.RunId = TurnId(final?["run_id"]);
            var t = Str(final?["transcript"]);
            // Transcript values other than these two leave whatever the answer already held.
            if (t == "persisted" || t == "degraded") answer.Transcript = t;
            // A meta naming another conversation, or none, leaves UserTurnId and TranscriptMode
            // untouched.
            if (meta != null && Str(meta["conversation_id"]) == conv)
            {
                answer.UserTurnId = TurnId(meta["user_turn_id"]);
                var m = Str(meta["transcript"]);
                if (m == "complete" || m == "partial" || m == "degraded") answer.TranscriptMode = m;
            }
            return answer;
        }

        /// <summary>
        /// Whether the window's own last turn is a remembered, complete
        /// exchange the server confirmed: an assistant turn with a complete
        /// transcript, a recorded prompt, and a persisted answer.
        /// </summary>
        internal static bool LastTurnConfirmed(List<ConversationTurn> history)
        {
            if (history == null || history.Count == 0) return false;
            var last = history[history.Count - 1];
            return last.Role == "assistant"
                && last.TranscriptMode == "complete"
                && last.UserTurnId != null
                && last.Transcript == "persisted" // this answer is itself in the
                && last.AssistantTurnId != null;  // transcript a delete removes
        }

        /// Whether a send should carry no local history at all: the server's
        /// transcript may be used only on the endpoint/account that reported
        /// it, and the window's own last turn must be a confirmed one.
        internal static bool SendsWithoutHistory(TranscriptCapability cap, string url,
            string account, bool chatIsThisServers, bool lastTurnConfirmed)
            => cap != null
               && cap.Allows(url, account)
               && chatIsThisServers
               && lastTurnConfirmed;

        /// The model name a selection persists: null for the server-default
        /// entry (or anything empty), never a stale copy of that sentinel.
        internal static string ModelFromPick(string name)
            => string.IsNullOrEmpty(name) || name == DefaultModelEntry ? null : name;

        /// The stored value read back at start-up: empty means no model pinned.
        internal static string ModelFromPref(string stored)
            => string.IsNullOrEmpty(stored) ? null : stored;

        /// <summary>
        /// The selected model, but only once it is absent from a listing
        /// that was actually loaded. Without a listing, or with an empty one
        /// that was not loaded, nothing is reported as stale.
        /// </summary>
        internal static string StaleModel(string selected,
            IEnumerable<string> served, bool loaded = false)
        {
            // No pinned model means nothing can be stale.
            if (string.IsNullOrEmpty(selected)) return null;
            if (served == null)
                return loaded ? selected : null; // no listing asserted this
            bool any = false;
            foreach (var s in served)
            {
                any = true;
                if (s == selected) return null;
            }
            // A non-empty listing without the model is proof; an empty one is proof only when
            // loaded is true.
            return any || loaded ? selected : null;
        }

        private CallJournal Journal
            => LazyInitializer.EnsureInitialized(ref _journal, () => new CallJournal(
                string.IsNullOrEmpty(StoreDir) ? null : Path.Combine(StoreDir, "call-journal.jsonl"), null));

        /// <summary>
        /// Returns false only when another holder has the lock file open, since FileShare.None
        /// makes the open fail with IOException. No store, an empty id, a claim already held here,
        /// or any other error count as claimed.
        /// </summary>
        private bool Claim(string conv)
        {
            if (string.IsNullOrEmpty(conv) || string.IsNullOrEmpty(StoreDir)) return true;
            lock (_claims)
            {
                if (_claims.ContainsKey(conv)) return true;
                try
                {
                    var dir = Path.Combine(StoreDir, "following");
                    Directory.CreateDirectory(dir);
                    // The stream stays open for as long as the claim is held; DeleteOnClose
                    // removes the lock file when LetGoOf disposes it.
                    _claims[conv] = new FileStream(
                        Path.Combine(dir, HashKey(conv) + ".lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                        FileOptions.DeleteOnClose);
                    return true;
                }
                catch (IOException) { return false; }
                catch { return true; } // no store to put a lock in: claim on sight
            }
        }

        /// <summary>
        /// A null conv releases every claim this instance holds.
        /// </summary>
        private void LetGoOf(string conv)
        {
            List<FileStream> drop;
            lock (_claims)
            {
                // The streams are copied out under the lock and disposed after it, so file I/O
                // never runs while _claims is locked.
                drop = _claims.Where(kv => conv == null || kv.Key == conv)
                              .Select(kv => kv.Value).ToList();
                if (conv == null) _claims.Clear();
                else _claims.Remove(conv);
            }
            foreach (var f in drop)
                try { f.Dispose(); } catch { }
        }

        private RunState RunFor(string conv)
            => conv != null && _runs.TryGetValue(conv, out var r) ? r : null;

        // One run leaves the store: forget the worker, let go of the claim,
        // and — when the run was left behind in a chat that is not the one
        // on screen — hand its unread remainder back to that chat's stored
        // record.
        private void EndRun(string conv)
        {
            var run = RunFor(conv);
            _runs.Remove(conv);
            LetGoOf(conv);
            // The chat on screen shows its own output, so only a background chat's run hands text
            // back.
            if (run == null || conv == null || conv == _convId) return;
            lock (_leftRuns)
            {
                // A newer run left in the same chat replaces this one; the older run must not hand
                // text into that record.
                if (!_leftRuns.TryGetValue(conv, out var mine) || !ReferenceEquals(mine, run)) return;
            }
            List<string> back;
            lock (run.Waiting)
                back = run.Waiting.Where(x => x.Value<bool?>("read") != true)
                    .Select(x => (string)x["text"])
                    .Where(t => !string.IsNullOrEmpty(t)).ToList();
            if (back.Count == 0) return;
            bool kept = false;
            try
            {
                // Loading and saving under the store lock keeps another window's write from
                // landing between the two and being lost.
                UnderStoreLock(() =>
                {
                    // Only unread text goes back, and only into a chat that
                    // is still stored.
                    var items = LoadConversations(out bool writable, out var why, null);
                    TellStore(why);
                    if (!writable) return;
                    var c = items.FirstOrDefault(x => x.Id == conv);
                    if (c == null) return;
                    // Handed-back text is appended to anything already waiting, never put in its
                    // place.
                    c.HandBack = (c.HandBack ?? new List<string>()).Concat(back).ToList();
                    kept = SaveConversations(items, null);
                }, null);
            }
            catch { return; }
            // A failed save leaves the queue and the parked entry as they are, so the same text
            // can go back on a later try.
            if (!kept) return; // keep it parked: another attempt writes the same record
            // What was handed back leaves the queue, and the run is no longer left behind.
            lock (run.Waiting)
                run.Waiting.RemoveAll(x => x.Value<bool?>("read") != true);
            lock (_leftRuns)
                if (_leftRuns.TryGetValue(conv, out var stillMine) && ReferenceEquals(stillMine, run))
                    _leftRuns.Remove(conv);
        }

        // A run is working while it exists and has not been asked to stop.
        private bool RunWorking(string conv)
        {
            var run = RunFor(conv);
            return run != null && !run.StopRequested;
        }

        /// <summary>
        /// The installed extension version from the extension.vsixmanifest
        /// beside this assembly. Empty if the manifest is missing or unreadable.
        /// </summary>
        private static string ReadVsixVersion()
        {
            try
            {
                var asmDir = Path.GetDirectoryName(typeof(ChatController).Assembly.Location) ?? string.Empty;
                var manifest = Path.Combine(asmDir, "extension.vsixmanifest");
                if (File.Exists(manifest))
                {
                    var doc = System.Xml.Linq.XDocument.Load(manifest);
                    // <Identity Version="..."/> inside namespaced markup:
                    // match by local name → our own attribute value.
                    var ident = doc.Descendants()
                        .FirstOrDefault(e => e.Name.LocalName == "Identity");
                    var v = ident?.Attribute("Version")?.Value;
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { /* fall through to empty */ }
            return string.Empty;
        }

        private async Task SendStateAsync()
        {
            await SyncClientBaseAsync();
            var token = TokenStore.Get();
            // A token with no readable expiry never counts as expired here.
            if (!string.IsNullOrEmpty(token) && IsExpired(token))
            {
                // A working run holds the sign-out back; otherwise the
                // expired token is cleared.
                if (!_signOutHold.Hold(token))
                {
                    try { TokenStore.Clear(); } catch { }
                    token = null;
                }
            }
            // The client gets the token, or null once it was cleared, before any request below is
            // made.
            _client.SetToken(token);
            // The token's account decides whose conversations this instance keeps —
            // before the panel reads anything.
            await SyncConversationStoreAsync(token);
            var s = await GetOptionsAsync();
            var role = GetPref("role") ?? "user";
            Post(new
            {
                type = "state",
                url = _client.BaseUrl,
                signedIn = !string.IsNullOrEmpty(token),
                approvalMode = ApprovalModeWire(s),
                role,
                isAdmin = role == "admin",
                version = ExtensionVersion,
                locale = System.Globalization.CultureInfo.CurrentUICulture.Name,
            });
            if (!string.IsNullOrEmpty(token))
            {
                // Fire-and-forget: the header light reflects the backend's health.
                SendHealthAsync();
                // Populate the panel's model selector with what the backend offers,
                // so it reflects the operator's choices (and updates when they change).
                SendModelsAsync();
                // Fire-and-forget: know whether the token can start execution runs.
                SendFeaturesAsync();
            }
        }

        /// <summary>
        /// Liveness for the panel's header light: the backend's own status,
        /// or offline when it cannot be reached.
        /// </summary>
        private async Task SendHealthAsync()
        {
            try
            {
                var h = await _client.HealthAsync();
                // A reply with no status shows as "unknown", which stays apart from "offline",
                // used when the call fails.
                Post(new { type = "health", status = (string)h?["status"] ?? "unknown" });
            }
            catch
            {
                Post(new { type = "health", status = "offline" });
            }
        }

        /// <summary>
        /// Who is using the models right now. On failure the panel gets an
        /// empty report with no processing state.
        /// </summary>
        private async Task SendModelActivityAsync()
        {
            try
            {
                var m = await _client.ModelActivityAsync();
                Post(new
                {
                    type = "modelActivity",
                    processing = m?["processing"] is JValue pj && pj.Type == JTokenType.Boolean ? pj : JValue.CreateNull(),
                    attributable = m?["attributable"] ?? JValue.CreateNull(),
                    others = m?["others"] ?? JValue.CreateNull(),
                    models = m?["models"] is JArray a ? a : new JArray(),
                });
            }
            catch
            {
                Post(new { type = "modelActivity", processing = JValue.CreateNull(), models = new JArray() });
            }
        }

        /// <summary>
        /// Off the session timer: once the stored token has expired by the
        /// local clock, the session-expiry handling runs.
        /// </summary>
        private async Task SessionTickAsync()
        {
            try
            {
                string tok;
                // A failure reading the token skips this tick; the timer calls again in 60
                // seconds.
                try { tok = TokenStore.Get(); } catch { return; }
                if (string.IsNullOrEmpty(tok) || !IsExpired(tok)) return;
                await HandleSessionExpiredAsync().ConfigureAwait(false);
            }
            catch
            {
                // Settings I/O off the expiry timer: never a crashed callback.
            }
        }

        // Local clock only — the server is the authority at every request.
        private static bool IsExpired(string token)
        {
            long exp = TokenExpMs(token);
            // An expiry of zero or less means none is known, so such a token never expires by this
            // check.
            return exp > 0 && exp <= NowMs();
        }

        private void StopForRefusal(string conv)
        {
            Log.Write("tool round stopped: the session ended while the run worked (sign-out held)");
            PostTo(conv, new
            {
                type = "error",
                message = "Stopped: your sign-in is no longer accepted, so this run's machine " +
                       "tools were not run. Sign in again to continue.",
            });
        }

        // A stopped run that was holding back a sign-out: if the held token
        // is still the stored one, the sign-out goes ahead now.
        private async Task RunStoppedWorkingAsync()
        {
            string held;
            if (!_signOutHold.RunStopped(out held)) return;
            // A token stored meanwhile, after a new sign-in, is left alone.
            if (TokenStore.Get() != held) return; // a good token is in play now
            await HandleSessionExpiredAsync();
        }

        private async Task HandleSessionExpiredAsync()
        {
            // A working run keeps the token; RunStoppedWorkingAsync finishes the sign-out once the
            // run stops.
            if (_signOutHold.Hold(TokenStore.Get())) return; // a run is working — see StopForRefusal
            try { TokenStore.Clear(); } catch { }
            _client.SetToken(null);
            await SendStateAsync();
            Post(new { type = "error", message = "You've been signed out — please sign in again." });
        }

        // Executed only while still on the account the feature request was
        // ABOUT: a request that outlives an account switch must not prove
        // (or clobber) the wrong account's transcript capability.
        private void NoteTranscriptCapability(BackendClient client, string account, int epoch,
            JObject features)
        {
            // The epoch changes on an account switch, so an answer to an older feature request is
            // dropped.
            if (client == null || epoch != _accountEpoch) return;
            _transcriptCap = new TranscriptCapability(client.BaseUrl, account,
                TranscriptCapability.From(features));
        }

        // At most one endpoint scan every 9 minutes, and only when endpoint
        // control is on; its evidence goes to the backend.
        private async Task MaybeScanEndpointAsync(bool enabled)
        {
            if (!enabled) return;
            var now = DateTime.UtcNow;
            // The timestamp is set before the scan starts, so a failed scan still waits the full
            // nine minutes.
            if ((now - _lastEndpointScanUtc).TotalMinutes < 9) return;
            _lastEndpointScanUtc = now;
            try
            {
                var evidence = await EndpointSensor.ScanAsync("vs").ConfigureAwait(false);
                if (evidence != null) await _client.ReportEndpointAsync(evidence).ConfigureAwait(false);
            }
            catch
            {
                // A failed scan waits for the next period: never a crashed callback.
            }
        }

        /// <summary>Fetches the model catalog and sends it to the panel.</summary>
        private async Task SendModelsAsync()
        {
            // A model pinned before the catalog loads is kept here and checked against the list
            // below.
            if (_selectedModel == null) RestoreModel(); // chosen last time, survives a switch
            try
            {
                var catalog = await _client.GetModelCatalogAsync();
                var list = catalog?.Models ?? new JArray();
                var stale = StaleModel(_selectedModel,
                    list.Select(x => (string)x["name"]), true);
                if (stale != null)
                {
                    _selectedModel = null;
                    // Persisting the cleared choice keeps the stale model from coming back at the
                    // next start.
                    RememberModel();
                    Post(new { type = "notice", text = "Model \"" + ShortModel(stale) + "\" is no longer available — using the server default.", busy = false });
                }
                Post(new { type = "models", selected = _selectedModel ?? DefaultModelEntry, active = catalog?.Active, models = list });
            }
            catch (Exception ex)
            {
                // A non-JSON page (e.g. a web UI, when the configured URL is
                // wrong) would otherwise leak a parser message into the UI.
                var reason = ex.Message ?? "unknown error";
                if (reason.IndexOf("JSON", StringComparison.OrdinalIgnoreCase) >= 0
                    || reason.IndexOf("Unexpected character", StringComparison.OrdinalIgnoreCase) >= 0)
                    reason = "server answered with a page, not a model list — check the backend URL";
                Post(new { type = "models", selected = (string)null, models = new object[0], error = reason });
            }
        }

        private void SwitchModel(string name)
        {
            _selectedModel = ModelFromPick(name);
            RememberModel();
            Post(new { type = "notice", text = _selectedModel != null
                ? "✓ Model → " + ShortModel(_selectedModel)
                : "✓ Model → default (server)", busy = false });
        }

        private void RememberModel()
        {
            // The empty string stands for the server default and reads back as null through
            // ModelFromPref.
            SetPref(ModelPrefKey, _selectedModel ?? string.Empty);
        }

        private void RestoreModel()
        {
            _selectedModel = ModelFromPref(GetPref(ModelPrefKey));
        }
    }
}

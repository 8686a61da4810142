using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public sealed partial class ChatController
    {
        // ---------------- send / run ----------------

        private async Task RunLoopAsync(string text, string mode, bool? supervisor, bool? verbose,
                              string[] images, string[] docs = null, string shown = null)
        {
            // Null text is treated as empty, so the empty-send check below covers it.
            text = text ?? "";
            var reading = shown;
            // Shown text is what history keeps; the sent text may differ when shown is given.
            if (string.IsNullOrWhiteSpace(reading)) reading = text;  // what the reader sees
            var hasImages = images != null && images.Length > 0;
            var hasDocs = docs != null && docs.Length > 0;
            // Nothing to send: no text, images or documents.
            if (string.IsNullOrWhiteSpace(text) && !hasImages && !hasDocs) return;
            var token = TokenStore.Get();
            if (string.IsNullOrEmpty(token)) { Log.Write("send: NOT signed in (no token)"); Post(new { type = "error", message = "Not signed in — run \"BrariBex: Sign In\"." }); return; }
            if (IsExpired(token)) { Log.Write("send: token expired -> prompt re-sign-in"); await HandleSessionExpiredAsync(); if (_signOutHold.Held) Post(new { type = "error", message = "You've been signed out, so this was not sent. You will be asked to sign in again when the run in progress finishes." }); return; }

            // Conversation history block (prior turns as plain text — this endpoint has no
            // multi-turn messages array, so we fold prior turns into the prompt).
            var historyBlock = HistoryBlock(_history);
            var parentTurnId = ParentTurnId(_history);
            var conversationStart = _history.Count == 0;
            // Whether the last turn was already answered decides below whether
            // the transcript may travel with this send.
            var lastTurnConfirmed = LastTurnConfirmed(_history);
            // The conversation this send belongs to, and the copy of its store that
            // holds it — both fixed now.
            string historyStore = _storeKey;
            // Store key and base are captured before any await, so the backend check below
            // compares against the values at send time.
            string historyBase = _storeBase;
            var question = new ConversationTurn("user", reading) { ClientTurnId = NewTurnId() };
            _history.Add(question);
            // Saved before any network call, so a backend failure still leaves the question on
            // disk.
            Persist();                // remember my side immediately — task restored even if backend dies
            // The run streams into THIS conversation no matter where the person
            // navigates while it works — its answer, interruption, Stop, and
            // account switch must all land here, never on the chat they moved to.
            string runConv = _convId;
            int runEpoch = _accountEpoch;
            // A fresh send clears any earlier interrupted mark left on this conversation.
            lock (_interrupted) _interrupted.Remove(runConv);
            // The client must see the backend this send is made under.
            await SyncClientBaseAsync();
            // The backend changed since this chat's store was opened (typed
            // into the box before Tools > Options settled): sending now would
            // repost THIS chat into the new server's namesake. Reopen the store
            // for the new server and ask; never move a reader mid-read.
            if (historyStore != null && historyBase != null
                && _storeKey == historyStore && runEpoch == _accountEpoch
                && ConversationStoreKey(AccountOf(token), historyBase, _storeRoot) == historyStore
                && ConversationStoreKey(AccountOf(token), _client.BaseUrl, _storeRoot) != historyStore)
            {
                Log.Write("send: the backend changed since this chat's store was opened — sent from that backend's own chats");
                // The turn added before the check never went out, so it is taken back out of
                // history.
                Unrecord(question);
                await SyncConversationStoreAsync(token);
                // Still on the same store: the person has to send it again.
                if (_storeKey == historyStore)
                {
                    PostTo(runConv, new { type = "error", message = "Your message was not sent: the server changed in Tools > Options. Send it again." });
                    return;
                }
                // Otherwise retry on the new store with the same images and files.
                await RunLoopAsync(text, mode, supervisor, verbose, images, docs, shown);
                return;
            }
            Log.Write($"send: '{(text.Length > 60 ? text.Substring(0, 60) + "…" : text)}' -> {_client.BaseUrl} (mode={mode ?? "?"}, supervisor={supervisor})");
            _client.SetToken(token);
            await EnsureFreshTokenAsync();
            var opts = await GetOptionsAsync();
            var ws = await SafeWorkspaceAsync();
            string root = ws?.Root;

            // Editor context baked into the message text (server has no fileContext field — weights the task; system prompt makes it stick).
            var ctxText = text;
            var wsCtx = new List<string>();
            if (!string.IsNullOrEmpty(root)) wsCtx.Add($"Project workspace root: {root}  (use ABSOLUTE paths under this root with read_file/write_file/list_dir)");
            if (!string.IsNullOrEmpty(ws?.ActiveFile))
            {
                wsCtx.Add($"Active file: {ws.ActiveFile}");
                if (!string.IsNullOrWhiteSpace(ws.Selection))
                {
                    const int MaxSel = 16000;
                    // Selections over 16000 characters are cut with a hint to read the file.
                    var sel = ws.Selection.Length > MaxSel ? ws.Selection.Substring(0, MaxSel) + "\n…[selection truncated — use read_file for the full file]" : ws.Selection;
                    wsCtx.Add($"Selection:\n{sel}");
                }
            }
            if (wsCtx.Count > 0) ctxText = $"[workspace context]\n{string.Join("\n", wsCtx)}\n[/workspace context]\n\n{text}";
            // @path mentions → referenced-file note (server also expands @file.ts itself).
            var refs = System.Text.RegularExpressions.Regex.Matches(text, @"@([^\s@]+)").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Value).Where(p => !string.IsNullOrEmpty(p) && !System.Text.RegularExpressions.Regex.IsMatch(p, @"^https?:", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
            if (refs.Count > 0)
            {
                // Relative mentions are made absolute under the workspace root, with forward
                // slashes converted. Without a root they pass through unchanged.
                var absRefs = refs.Select(r => Path.IsPathRooted(r) || string.IsNullOrEmpty(root) ? r
                    : Path.Combine(root, r.Replace('/', Path.DirectorySeparatorChar))).ToList();
                ctxText = $"[referenced files — read each with read_file before answering: {string.Join(", ", absRefs)}]\n\n{ctxText}";
            }

            // Only the transcript STORE the conversation is being filed into
            // travels.
            var account = AccountOf(token);
            // History travels only if this send is filed into the store the conversation was
            // opened from (same account, backend and root) and the last turn was answered.
            // Otherwise the block is blanked at the next line.
            var withoutHistory = SendsWithoutHistory(_transcriptCap, _client.BaseUrl, account,
                historyStore != null && historyStore == ConversationStoreKey(account, _client.BaseUrl, _storeRoot),
                lastTurnConfirmed);
            if (withoutHistory) historyBlock = "";
            ctxText = historyBlock + ctxText;
            // Attached .txt/.md documents (IDE "Attach File") — inlined so the agent can actually read them.
            if (hasDocs)
            {
                var docsText = string.Join("\n\n", docs.Where(d => !string.IsNullOrEmpty(d)));
                // Attachments get only what the 44000 cap leaves after history and context. With a
                // 40000-character context the budget is 4000. Under 500 they are dropped entirely
                // rather than sent as a stub.
                var docBudget = 44000 - ctxText.Length;
                if (docBudget < 500) docsText = "";
                else if (docsText.Length > docBudget) docsText = docsText.Substring(0, docBudget) + "\n…[attachments truncated]";
                if (!string.IsNullOrEmpty(docsText)) ctxText += "\n\n" + docsText;
            }
            // Hard cap on what goes out. Past 44000 characters the middle is cut: the first 31000
            // and the last 12000 are kept around a marker. A 60000-character message becomes 31000
            // + marker + 12000, just over 43000, so both the context header and the person's
            // latest text survive.
            if (ctxText.Length > 44000) ctxText = ctxText.Substring(0, 31000) + "\n …[trimmed] …\n" + ctxText.Substring(ctxText.Length - 12000);

            var effMode = string.IsNullOrEmpty(mode) ? ApprovalModeWire(opts) : mode;
            var req = new LoopRequest
            {
                Message = ctxText,
                MaxIterations = Math.Min(2000, Math.Max(1, opts.MaxIterations)),
                ApprovalMode = effMode, SupervisorMode = supervisor == true,
                Verbose = verbose != false, ClientTools = true,
                Model = _selectedModel,
                // The chat's own conversation id — the server files this run
                // under it.
                Context = new LoopContext { CapEnforcement = opts.EnforceCapabilityTokens,
                    ConversationId = runConv, ClientCaps = ClientCapabilities.All },
                ClientTurnId = question.ClientTurnId,
                ParentTurnId = parentTurnId,
                ConversationStart = conversationStart ? true : (bool?)null,
                Images = hasImages ? images.Take(6).ToArray() : null
            };
            if (!string.IsNullOrEmpty(root))
            {
                req.Context.Cwd = root;
                var pk = await ProjectKeyAsync(root); if (!string.IsNullOrEmpty(pk)) req.Context.ProjectKey = pk;
                var rules = await Task.Run(() => LoadProjectRules(root)); if (!string.IsNullOrEmpty(rules)) req.Context.ProjectRules = rules;
            }

            // The login this send goes out under — none when the account
            // signed in here changed since the send started.
            var connToken = runEpoch == _accountEpoch ? RideNext.LoginFor(token, account) : null;
            if (connToken == null)
            {
                Log.Write("send: not sent — the account signed in here changed before it went out");
                Unrecord(question);
                PostTo(runConv, new { type = "error", message = "Your message was not sent: the account signed in here changed before it went out." });
                return;
            }
            _client.SetToken(connToken);

            // Stop an earlier run of this conversation.
            RunFor(runConv)?.Cts.Cancel();
            var run = new RunState { Mode = effMode, Supervisor = req.SupervisorMode, Token = token,
                Account = account };
            // THIS conversation's own slot — never the shared busy flag, which is
            // the OPEN conversation's and so would hand every conversation one
            // lane.
            _runs[runConv] = run;
            Claim(runConv);
            PostTo(runConv, new { type = "running", running = true });
            JToken pending = null; JObject asked = null; JObject clientTools = null;
            string finalAnswer = null; JObject finalFrame = null;
            int streamedThinks = 0, pausedCursor = -1;
            bool sawFinal = false;
            string errorId = null; bool sawError = false;
            bool opened = false;                        // a run id has arrived
            ParkedException parked = null;               // the server gave up on a pause
            Exception lost = null;                       // the stream died or came back empty
            _signOutHold.RunStarted();
            try
            {
                try
                {
                    run.Streaming = true;
                    await _client.StreamLoopAsync(req, async ev =>
                    {
                        var d = ev.Payload as JObject ?? new JObject();
                        string kind = Str(d["t"]) ?? ev.Kind;
                        switch (kind)
                        {
                            case "run_id":
                            case "decided":
                                // Once a run id or decision arrives, the run exists on the server.
                                // From then on a transport failure is ridden out, never re-sent.
                                opened = true; LearnIds(run, d);
                                await StreamEventAsync(runConv, run, ev);
                                break;
                            case "pending_approval": pending = new ChatPending(d); break;
                            case "pending_question": asked = new ChatPending(d); break;
                            case "client_tools": clientTools = d; await StreamEventAsync(runConv, run, ev); break;
                            case "final": sawFinal = true; finalAnswer = (string)d["text"]; await StreamEventAsync(runConv, run, ev); break;
                            case "parked": parked = ParkedException.From(d, null); LearnIds(run, d); break;
                            default:
                                if (kind == "error") { errorId = Str(d["error_id"]) ?? Str(d["id"]); sawError = true; }
                                if (kind == "checkpoint")
                                {
                                    // "Paused for tools (N)" — the server's own cursor
                                    // into the trace. Handed to the parked continuation
                                    // so a client tool that finished counts as done; NOT
                                    // shown.
                                    streamedThinks = (int)(d["thinkCount"] ?? -1);
                                    if ((string)d["reason"] == "client_tools"
                                        && (bool?)d["discover_done"] != true)
                                        pausedCursor = (int?)d["pausedCursor"] ?? -1;
                                    if ((string)d["reason"] == "client_tools")
                                    {
                                        var lr = Str(d["id"]) ?? run.RunId;
                                        if (lr != null)
                                            await LedgerInfoAsync(runConv, ChatLedger.ClaimPreimages(
                                                await _client.GetJsonAsync(
                                                    "/_api/loop/runs/" + Uri.EscapeDataString(lr) + "/messages")));
                                    }
                                    else
                                    {
                                        if (d["answer"] != null) finalAnswer = (string)d["answer"];
                                        if (d["checkpoint"] is JObject) finalFrame = (JObject)d["checkpoint"];
                                    }
                                }
                                await StreamEventAsync(runConv, run, ev);
                                break;
                        }
                    }, run.Cts.Token, waiting => WaitingOn(runConv, waiting));
                }
                catch (Exception ex) when (opened && !run.Cts.IsCancellationRequested
                                           && Recovery.IsTransport(ex))
                {
                    // The run exists. Close this connection and go and find the
                    // run instead of starting it again.
                    Log.Write($"stream cut after the run opened ({ex.GetType().Name}: {ex.Message}) — looking for the run");
                    lost = ex;
                }
                finally { run.Streaming = false; }

                // A run that went out without the transcript and was not
                // attached to a user turn of its own says so.
                if (withoutHistory && TurnId(run.Meta?["user_turn_id"]) == null && !run.Cts.IsCancellationRequested)
                    PostTo(runConv, new { type = "notice", text = NotSentNotice, dismissible = false });

                Log.Write($"stream ended -> {(clientTools != null ? "client_tools" : pending != null ? "pending_approval" : asked != null ? "pending_question" : parked != null ? $"parked ({parked.Reason})" : lost != null ? "cut" : $"final answer len={finalAnswer?.Length ?? 0}")}");

                if (clientTools != null)
                {
                    // Prefer the server's pause cursor; fall back to the streamed think count.
                    if (await RunClientToolsAsync(clientTools, effMode, pausedCursor >= 0 ? pausedCursor : streamedThinks,
                        runEpoch, true, runConv, run.Meta, run))
                        pending = run.Pending;
                    return;
                }
                if (pending != null)
                {
                    var owner = RunFor(runConv);        // only if this run still owns its own slot
                    if (owner == run) owner.Pending = pending;
                    PostTo(runConv, new { type = "pending", approval = pending });
                    return;
                }
                else if (asked != null)
                {
                    run.Question = asked;
                    PostTo(runConv, new { type = "question", question = asked });
                    return;
                }
                else if (!sawFinal && !run.StopRequested && !run.Cts.IsCancellationRequested && opened
                    && (parked != null || lost != null || !sawError))
                {
                    // RIDE OUT the outage: go and look for the run ourselves
                    // instead of reporting it at the person.
                    var how = await RideOutAsync(runConv, run, runEpoch, new Trouble {
                        Restart = lost != null || (parked != null && parked.Reason != "model_unavailable"),
                        Parked = parked,
                        Cause = lost != null ? lost.Message : null });
                    // Adopt ONLY what THIS run collected.
                    if (!await SettleAsync(runConv, run, runEpoch, how, pausedCursor >= 0 ? pausedCursor : streamedThinks)) return;
                    pending = run.Pending;
                    return;
                }
                else if (run.StopRequested) PostTo(runConv, new { type = "event", kind = "think", payload = "(stopped)" });
                else if (!sawFinal && !run.Cts.IsCancellationRequested) PostTo(runConv, new { type = "endedUnexpectedly", errorId });
                PostTo(runConv, new { type = "done" });
            }
            catch (OperationCanceledException) { Log.Write("RunLoop cancelled"); if (run.StopRequested) PostTo(runConv, new { type = "event", kind = "think", payload = "(stopped)" }); }
            catch (StillDownException sd)
            {
                Log.Write($"RunLoop: {sd.Message}");
                // The run never opened, so no server copy holds the question; it is removed from
                // history.
                if (!opened) Unrecord(question);
                PostTo(runConv, new { type = "taskGone", message = TaskGoneText });
                PostTo(runConv, new { type = "done" });
            }
            catch (UnauthorizedAccessException) { Log.Write("RunLoop 401 -> session expired"); await HandleSessionExpiredAsync(); if (_signOutHold.Working > 1) PostTo(runConv, new { type = "error", message = "You've been signed out, so this was not sent. You will be asked to sign in again when the run in progress finishes." }); }
            // The account seen on disk changed between send time and this send —
            // nothing of this conversation's went anywhere.
            catch (AccountChangedException ace) { Log.Write($"RunLoop: {ace.Message}"); if (!opened) Unrecord(question); PostTo(runConv, new { type = "error", message = "Your message was not sent: the account signed in here changed while it waited for the appliance." }); }
            catch (Exception ex) { Log.Error("RunLoop", ex); PostTo(runConv, new { type = "error", message = ex.Message }); }
            finally
            {
                // The answer is recorded however the run ended, into its own conversation, not the
                // one open now.
                if (!string.IsNullOrEmpty(finalAnswer))
                    RecordAnswerFor(runConv, finalAnswer, finalFrame, run.Meta);
                // A newer send may have replaced this conversation's slot. Only the run still
                // owning it clears the running flag and ends the slot.
                if (_runs.TryGetValue(runConv, out var current) && current == run)
                {
                    PostTo(runConv, new { type = "running", running = false });
                    // The slot stays while an approval, offer or question waits for the person,
                    // since answering needs this run.
                    if (pending == null && run.Offer == null && run.Question == null) EndRun(runConv);
                }
                await RunStoppedWorkingAsync();
            }
        }

        /// A message sent WHILE a run works. The server splices conversation_message
        /// items in at the next turn boundary; the bubble reappears server-confirmed.
        private async Task InjectMidRunAsync(string text)
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0) return;
            // Home stays home: the RUN STARTED HERE takes the follow-up.
            string conv = _convId;
            var run = RunFor(conv);
            var runId = run?.RunId;
            var turnId = NewTurnId();
            var res = string.IsNullOrEmpty(runId) ? null
                : await _client.InjectAsync(runId, t, turnId);
            // Without a run id no request is made and the inject counts as failed. Success needs
            // an explicit ok of true.
            var ok = res != null && res.Value<bool?>("ok") == true;

            var ackId = Str(res?["id"]);
            var msg = new { type = "injected", ok, text = t, id = ackId,
                turnId = ackId != null ? turnId : null };
            // The follow-up is tracked as waiting only if this same run still owns the
            // conversation's slot.
            if (ok && ackId != null && run != null && RunFor(conv) == run)
            {
                lock (run.Waiting)
                    if (!run.Taken.Contains(ackId) && !run.Taken.Contains(turnId)
                        && !run.Waiting.Any(w => (string)w["id"] == ackId))
                        run.Waiting.Add(new JObject {
                            ["id"] = ackId, ["turnId"] = turnId,
                            ["text"] = t, ["read"] = false });
            }

            // Accepted but without an id — recorded as a follow-up right away.
            if (ok && ackId == null && run != null && !run.StopRequested)
                RecordFollowupFor(conv, new JObject { ["client_turn_id"] = turnId, ["text"] = t });
            // An accepted inject goes to its own conversation; a refused one is shown on the open
            // page.
            if (ok) PostTo(conv, msg); else Post(msg);
        }

        /// Record a follow-up into the conversation it was sent FOR — the live
        /// page, or its own store when the reader has moved away.
        private void RecordFollowupFor(string conv, JToken frame)
        {
            // One identity, two surfaces: the same turn must never say "waiting"
            // in the turn list and then land again in the next transcript.
            var f = frame as JObject;
            var run = RunFor(conv);
            if (run != null)
            {
                var fid = Str(f?["id"]);
                var ftid = Str(f?["client_turn_id"]);
                // The snapshot matches a recovered follow-up by EITHER id.
                lock (run.Waiting)
                {
                    // Both ids are marked taken before removal, so a late inject ack cannot re-add
                    // this turn as waiting.
                    if (fid != null) run.Taken.Add(fid);
                    if (ftid != null) run.Taken.Add(ftid);
                    run.Waiting.RemoveAll(w =>
                        (fid != null && (string)w["id"] == fid)
                        || (ftid != null && (string)w["turnId"] == ftid));
                }
            }
            var turnId = TurnId(f?["client_turn_id"]);
            var text = Str(f?["text"]);
            // Nothing is recorded without a turn id and non-blank text.
            if (turnId == null || string.IsNullOrWhiteSpace(text)) return;
            // The stored id and the clientTurnId stamped on the user turn MUST be the
            // same id.
            if (conv == _convId)
            {
                // Idempotent on the id this send already stamped.
                if (_history.Any(h => h.ClientTurnId == turnId)) return;
                _history.Add(new ConversationTurn("user", text) { ClientTurnId = turnId });
                // Keep the latest 16 turns so the send-time block stays usable.
                if (_history.Count > 16)
                    _history = _history.Skip(_history.Count - 16).ToList();
                Persist();
                return;
            }
            try { UnderStoreLock(() => {
                var convs = LoadConversations(out var writable, out var trouble, null);
                TellStore(trouble);
                // An unreadable store is left untouched rather than rewritten from a partial load.
                if (!writable) return;
                var convo = convs.FirstOrDefault(x => x.Id == conv);
                // A conversation the person DELETED since this run started —
                // the follow-up records nothing.
                if (convo == null) return;
                var turns = (convo.Turns ?? new List<ConversationTurn>()).ToList();
                // Idempotent on the id the request carries, whatever its shape.
                if (turns.Any(h => h.ClientTurnId == turnId)) return;
                turns.Add(new ConversationTurn("user", text) { ClientTurnId = turnId });
                convo.Turns = BoundTurns(turns.Count > 16 ? turns.Skip(turns.Count - 16).ToList() : turns);
                convo.UpdatedAt = NowMs();
                // Only the first 50 conversations in loaded order are written back.
                SaveConversations(convs.Take(50).ToList(), null);
            }, null); } catch { }
        }

        /// What a failure means for riding out, or null when riding out will
        /// not help.
        private static Trouble TroubleOf(Exception e, string cause) =>
            e is ParkedException pe ? new Trouble { Restart = pe.Reason != "model_unavailable", Parked = pe, Cause = cause }
            : e is StillDownException sd ? new Trouble { Restart = true, Since = sd.Since, Cause = cause }
            : e is HttpStatusException hs && hs.Status == 404 ? new Trouble { Restart = false, Cause = cause }
            : null;

        /// THE indicator. Only this run's own "nothing came back"
        /// uses it — one error, nowhere near the transcript.
        private void WaitingOn(string conv, bool on)
        {
            // Posting happens only when the state actually flips, so repeated calls with the same
            // value are silent.
            lock (_waitingFor) { if (on == _waitingFor.Contains(conv)) return;
                                 if (on) _waitingFor.Add(conv); else _waitingFor.Remove(conv); }
            Log.Write(on ? "the appliance is not answering — the task is waiting for it (up to 3 minutes)"
                         : "stopped waiting for the appliance");
            PostTo(conv, new { type = "serverWait", on, text = ServerWaitText });
        }

        private bool IsWaiting(string conv) { lock (_waitingFor) return conv != null && _waitingFor.Contains(conv); }

        private static void LearnIds(RunState run, JObject d)
        {
            if (run == null || d == null) return;
            foreach (var k in new[] { "run_id", "loop_run_id" })
            {
                // Non-string values under these keys are ignored.
                var v = d[k];          // only string values are ids
                if (v != null && v.Type == JTokenType.String) LearnId(run, (string)v);
            }
        }

        private static void LearnId(RunState run, string v)
        {
            // Empty, primary and already-known ids are skipped, so the list holds no duplicates.
            if (run == null || string.IsNullOrEmpty(v) || v == run.RunId || run.AltIds.Contains(v)) return;
            run.AltIds.Add(v);
            // Only the 8 most recent alternate ids are kept; the oldest is dropped first.
            if (run.AltIds.Count > 8) run.AltIds.RemoveAt(0);
        }

        /// The sign-in was refused while looking for the run: the session has
        /// expired, and the run stops with an error.
        private async Task<RideNext> RefusedWhileRidingAsync()
        {
            await HandleSessionExpiredAsync();
            return new RideNext { Kind = "error",
                Message = "Stopped: your sign-in is no longer accepted, so this run could not continue. Sign in again to continue." };
        }

        /// Look for the run after an outage until it is resumed, followed or
        /// reposted, or until 3 minutes have passed.
        private async Task<RideNext> RideOutAsync(string conv, RunState run, int epoch, Trouble t)
        {
            // With no run there is nothing to look for; report it gone at once.
            if (run == null) return RideNext.Gone(t.Restart, t.Cause);
            var ct = run.Cts.Token;
            // Every id this run has ever had — the recovery endpoints take any
            // one of them.
            if (t.Parked != null) foreach (var r in t.Parked.RunIds) LearnId(run, r);
            // `model_unavailable` is NOT a transport failure: the server has
            // parked the run waiting on a person's answer — offer the person
            // the choice.
            if (t.Parked != null && t.Parked.Reason == "model_unavailable")
                return new RideNext { Kind = "offer",
                    RunId = t.Parked.RunIds.FirstOrDefault() ?? run.RunId };
            // A StillDown failure carries its own start time; otherwise the clock starts now.
            var since = t.Since ?? Recovery.Now();
            // A server that ANSWERS and names the budget expects the answer —
            // so the first wait is the budget itself.
            bool restart = t.Restart;
            // When the server named a retry delay, the first lookup waits exactly that long.
            int wait = t.Parked?.RetryAfterMs ?? 0;
            string forced = t.Resume;
            Log.Write($"ride-out: looking for run {run.RunId ?? "?"} ({(t.Parked != null ? "parked: " + t.Parked.Reason : restart ? "restart" : "no restart seen")})");
            WaitingOn(conv, true);
            try
            {
                for (int attempt = 1; ; attempt++)
                {
                    if (wait > 0) await Recovery.Sleep(wait, ct);
                    wait = 0;
                    if (ReportStopIfRequested(run)) return RideNext.Of("stopped");
                    // 180000 ms is 3 minutes, counted from the outage start. The first attempt
                    // always runs, so at least one lookup happens even when the budget is already
                    // spent.
                    if (attempt > 1 && Recovery.ElapsedMs(since) > 180000)
                        return RideNext.Gone(restart, t.Cause);

                    RecoveryDecision d;
                    // A pressed Resume skips the listing once and is then cleared.
                    if (forced != null) { d = RecoveryDecision.Of("resume", forced, "the person pressed Resume"); forced = null; }
                    else
                    {
                        // Looked up under THIS run's own account, not the global
                        // one — the connection belongs to the run.
                        string ck = RideNext.LoginFor(run);
                        // Null means the run's own account no longer signs in here; following
                        // would act as another account.
                        if (ck == null) return RideNext.AccountChanged();
                        _client.SetToken(ck);
                        (int, JToken) list;
                        try { list = await _client.ListRunsAsync(ct); }
                        catch { if (ReportStopIfRequested(run)) return RideNext.Of("stopped");
                            // A failed listing counts as the server having gone away, so a later
                            // "wait" keeps looking instead of giving up.
                            restart = true; WaitingOn(conv, true); wait = Recovery.BackoffMs(attempt); continue; }

                        if (list.Item1 == 401) return await RefusedWhileRidingAsync();
                        // The listing endpoint itself is missing: nothing further to look up.
                        if (list.Item1 == 404) return RideNext.Gone(restart, t.Cause);
                        if (list.Item1 != 200) { restart = true; WaitingOn(conv, true); wait = Recovery.BackoffMs(attempt); continue; }

                        var ids = new List<string> { run.RunId };
                        ids.AddRange(run.AltIds);
                        d = Recovery.Decide(list.Item2, ids, run.FinalSeen, run.LastRound != null, run.PausesAsked, run.Reposted);
                        // Remember what was already asked for, so the same pause
                        // or request is not taken up twice.
                        if (d.Kind == "attach" && d.Pause != null) { run.PausesAsked.Add(d.Pause); if (run.PausesAsked.Count > 64) run.PausesAsked.RemoveAt(0); }
                        if (d.Kind == "repost" && d.RequestId != null) { run.Reposted.Add(d.RequestId); if (run.Reposted.Count > 64) run.Reposted.RemoveAt(0); }
                    }
                    Log.Write($"ride-out: {d.Kind} — {d.Why}");

                    if (d.Kind == "offer") return new RideNext { Kind = "offer", RunId = d.RunId };
                    if (d.Kind == "wait")
                    {
                        // Nothing actionable right now. If we never saw the server
                        // come back, the run finished while nobody was watching —
                        // say that rather than wait into the night.
                        if (!restart) return RideNext.Gone(false, t.Cause);
                        wait = Recovery.BackoffMs(attempt); continue;
                    }
                    // Do NOT follow it: the account behind this machine changed while
                    // the wait was running.
                    if (epoch != _accountEpoch) return RideNext.Of("stopped");

                    WaitingOn(conv, false);
                    // Bound to THIS run, never to "the open chat".
                    RideNext how = d.Kind == "resume"
                        ? await ResumeAndFollowAsync(conv, run, d.RunId)
                        : d.Kind == "attach" ? await FollowAsync(conv, run, d.RunId)
                        : await RepostAsync(conv, run, d.RequestId);
                    // Anything but "again" is final for the ride-out.
                    if (how.Kind != "again") return how;             // done / stopped / taskGone / model_unavailable
                    if (ReportStopIfRequested(run)) return RideNext.Of("stopped");
                    if (how.Parked != null && how.Parked.Reason == "model_unavailable")
                        return new RideNext { Kind = "offer",
                            RunId = how.Parked.RunIds.FirstOrDefault() ?? d.RunId };
                    // Failing differently is still not progress — keep counting.
                    if (how.Restart || how.Parked != null) restart = true;
                    WaitingOn(conv, true);
                    // Next delay: the follow's own pause, else the park's retry delay, else
                    // backoff for this attempt.
                    wait = how.Pause ?? how.Parked?.RetryAfterMs ?? Recovery.BackoffMs(attempt);
                }
            }
            finally { WaitingOn(conv, false); }
        }

        /// Continuation body for resuming a run: the conversation id, the
        /// workspace and the client's capabilities go into the `context`;
        /// client_tools marks the tools this app executes itself.
        private async Task<JObject> ResumeBodyAsync(string conv, RunState run)
        {
            var opts = await GetOptionsAsync();
            var ws = await SafeWorkspaceAsync();
            var ctx = new JObject
            {
                ["cap_enforcement"] = opts.EnforceCapabilityTokens,
                ["conversation_id"] = conv,
            };
            if (!string.IsNullOrEmpty(ws?.Root)) ctx["cwd"] = ws.Root;
            ctx["client_caps"] = ClientCapabilities.Json;
            return new JObject
            {
                ["context"] = ctx,
                ["client_tools"] = true,
                ["client_machine_tools"] = new JArray(LocalToolExecutor.MachineTools),
                ["client_os"] = "windows",
                ["approval_mode"] = run.Mode ?? ApprovalModeWire(opts),
                ["supervisor_mode"] = run.Supervisor
            };
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public sealed partial class ChatController
    {
        // While a round is awaited, the run's tokens are followed and shown as a preview; the
        // preview is taken down once the round has answered.
        async Task<JObject> WhileRoundPreviewedAsync(string conv, RunState run, int epoch, Func<Task<JObject>> round)
        {
            var rid = run?.RunId;
            // a run that has already stopped has nothing to preview — and nothing to attach to
            if (string.IsNullOrEmpty(rid) || run.StopRequested || run.Cts.IsCancellationRequested)
                return await round().ConfigureAwait(false);
            // Token posts and the closing previewEnd share this lock and flag, so no token can
            // land after the preview has been taken down.
            var gate = new object();
            var ended = false;
            int posted = 0;
            // Linked to the run's own source, so a Stop also ends the follow without waiting for
            // the round.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(run.Cts.Token);
            // The preview gives up as soon as the run is stopped, the account has changed, or this
            // conversation now belongs to another run, so a stale follower never posts into a
            // newer run's screen.
            var stop = new Func<bool>(() => run.StopRequested || run.Cts.IsCancellationRequested || epoch != _accountEpoch || !ReferenceEquals(RunFor(conv), run));
            var following = RoundPreview.FollowAsync(rid,
                ct => _client.ListRunsAsync(ct),
                (id, on, ct) => _client.AttachRunAsync(id, on, ct),
                payload => { lock (gate) { if (ended) return; posted++; PostTo(conv, new { type = "event", kind = "token", payload }); } },
                stop, cts.Token);
            try { return await round().ConfigureAwait(false); }
            finally
            {
                // a preview that was shown is taken away once the round above it has answered —
                // once, or not at all when there was nothing to take away
                lock (gate) { ended = true; if (posted > 0 && !run.StopRequested && !run.Cts.IsCancellationRequested) PostTo(conv, new { type = "previewEnd" }); }
                // Cancelling the linked source ends the follower; it is disposed only once the
                // follower has finished, because disposing it earlier could fault a follower still
                // reading the token.
                try { cts.Cancel(); } catch { }
                following.ContinueWith(_ => { try { cts.Dispose(); } catch { } }, TaskScheduler.Default);
            }
        }

        // The watch is armed only while a round is awaited. The wait poll is easily crossed by a
        // plain, tool-heavy round, so arming it around a whole turn put the Waiting line up while
        // nothing was waiting and never took it down until the run ended. A run that already
        // stopped has nothing to ask about, and a held line would outlast it.
        ModelWaitWatch WatchModelWait(string conv, RunState run, int epoch)
        {
            var rid = run == null ? null : (run.AltIds.LastOrDefault() ?? run.RunId);
            // A run that has moved on to another id is watched under its most recent one; with
            // neither, or once it has stopped, no watch is armed and null is returned.
            if (string.IsNullOrEmpty(rid) || run.StopRequested || run.Cts.IsCancellationRequested) return null;
            var watch = new ModelWaitWatch(run.Cts.Token, (show, s) => PostTo(conv, new { type = "event", kind = "model_busy", payload = new { waiting = show, waited_s = s } }));
            PollModelWaitAsync(watch, rid, run, epoch);
            return watch;
        }

        async Task PollModelWaitAsync(ModelWaitWatch watch, string rid, RunState run, int epoch)
        {
            try
            {
                // The first check waits ModelWaitFirstMs and every later one ModelWaitEveryMs, so
                // a short wait never brings up the line at all.
                var wait = ModelWaitFirstMs;
                while (true)
                {
                    await Task.Delay(wait, watch.Token).ConfigureAwait(false);
                    wait = ModelWaitEveryMs;
                    // a run that has stopped is not waiting for anything, and an answer from before an
                    // account change belongs to an account no screen of this one could complete
                    if (epoch != _accountEpoch || run.StopRequested) return;
                    var mw = await _client.ModelWaitAsync(rid, watch.Token).ConfigureAwait(false);
                    // A null answer ends the polling for good; the line keeps whatever it last
                    // showed until the watch is ended.
                    if (mw == null || epoch != _accountEpoch) return;
                    var w = mw["waiting"];
                    var ws = mw["waited_s"];
                    // Anything but a JSON boolean counts as not waiting, and a non-integer wait
                    // counts as zero seconds.
                    watch.Say(w != null && w.Type == JTokenType.Boolean && (bool)w, ws != null && ws.Type == JTokenType.Integer ? (int)ws : 0);
                }
            }
            catch { } // the display, or the attaching that owns it, ends through the paths that own it
        }

        // Posts the announcements a response carries from the given trace position on; a
        // follow-up is recorded for the conversation as well.
        void PostAnnouncements(JObject resp, string conv, int from)
        {
            // Think rows from the trace position on, and only the announcements this run has not
            // shown yet, are posted, so the ones an earlier round already showed are not shown twice.
            var said = RunFor(conv)?.Said ?? new List<Announcement>();
            foreach (var a in Announcements.InTrace(resp, from, said))
            {
                if (a.Kind != "think") said.Add(a);
                if (a.Kind == "followup") RecordFollowupFor(conv, a.Payload);
                PostTo(conv, new { type = "event", kind = a.Kind, payload = a.Payload });
            }
        }

        // Tell the back-end the answer is on the screen. Nothing waits on this.
        void AckRendered(string conv, JObject final)
        {
            var aid = TurnId(final?["assistant_turn_id"]);
            // a reply whose conversation is no longer the open one has nothing to acknowledge here
            if (aid == null || conv != _convId) return;
            // Fire and forget: the task is not awaited, so a failed acknowledgement never reaches
            // the screen.
            _client.AckTurnAsync(conv, aid);
        }

        // --- answers and approvals ---------------------------------------

        // One way in for the button and the field, which put the same body in different shapes.
        Task AnswerAsync(string requestId, string questionId, JArray choice, string other, string approvalMode)
        {
            var a = new JObject
            {
                ["request_id"] = requestId ?? string.Empty,
                ["question_id"] = questionId ?? string.Empty,
            };
            // A typed answer takes the place of the chosen options; the body carries one or the
            // other, never both. Choices that are not strings are dropped.
            if (!string.IsNullOrWhiteSpace(other)) a["other"] = other.Trim();
            else a["choice"] = new JArray((choice ?? new JArray())
                .Where(c => c.Type == JTokenType.String).Select(c => (string)c));
            return ApproveAsync(requestId ?? string.Empty, null, approvalMode, a);
        }

        async Task ApproveAsync(string approvalId, JObject approvalsObj, string approvalMode, JObject answer = null, string[] always = null)
        {
            // The conversation and account epoch are taken before any await, so a switch during
            // the token refresh is detected below and the approval is abandoned unsent.
            var conv = _convId;
            var epoch = _accountEpoch;
            var cr = RunFor(conv);
            var question = cr?.Question;
            var card = cr?.Pending;
            // The card is cleared up front so a second click cannot answer the same card; the
            // question is kept locally so a refused answer can put it back.
            if (cr != null) { cr.Pending = null; cr.Question = null; }
            await EnsureFreshTokenAsync();
            if (epoch != _accountEpoch) return;

            // A counter rather than a flag: several approvals may overlap, and running=false is
            // posted only when the last of them finishes.
            _approvesInFlight++;
            var roundAnswered = false;
            _signOutHold.RunStarted();
            PostTo(conv, new { type = "running", running = true });
            try
            {
                var approvals = new Dictionary<string, bool>();
                if (approvalsObj != null)
                    foreach (var p in approvalsObj.Properties())
                        approvals[p.Name] = p.Value.Type == JTokenType.Boolean ? (bool)p.Value
                            : string.Equals(p.Value.ToString(), "true", StringComparison.OrdinalIgnoreCase);

                // The login that travels with the approval is the one that started this run.
                var login = cr != null ? RideNext.LoginFor(cr) : TokenStore.Get();
                // A run that belongs to another account has no login here; sending would act on
                // someone else's task, so the user is told and nothing is sent.
                if (cr != null && login == null)
                {
                    Log.Write("ApproveAsync: not sent — the account signed in here is not the one that started the task");
                    PostTo(conv, new { type = "error", message = (answer != null ? "Your answer" : "Your approval") + " was not sent: the account signed in here is not the one that started this task." });
                    if (ReferenceEquals(RunFor(conv), cr)) { cr.Pending = card; cr.Question = question; }
                    ContinueWhiteboard(conv);
                    return;
                }
                _client.SetToken(login);
                if (cr != null) cr.Handle(approvalId);
                JObject resp;
                // An answer goes to the answer endpoint, an approval to the approve one.
                try { resp = await WhileModelWaitAsync(conv, cr, epoch, () => answer != null
                ? _client.AnswerAsync(answer, approvalMode, cr?.Supervisor, cr?.Cts.Token ?? CancellationToken.None, on => WaitingOn(conv, on))
                : _client.ApproveAsync(approvalId, approvals, approvalMode, cr?.Supervisor, cr?.Cts.Token ?? CancellationToken.None, on => WaitingOn(conv, on), always)); }
                catch (Exception e) when (TroubleOf(e, null) != null)
                {
                    var next = await RideOutAsync(conv, cr, epoch, TroubleOf(e, e.Message));
                    // When the ride-out does not settle the run and the run is still this
                    // conversation's own, it is ended so the panel does not stay busy.
                    if (!await SettleAsync(conv, cr, epoch, next, 0) && cr != null && ReferenceEquals(RunFor(conv), cr))
                        EndRun(conv);
                    return;
                }
                // From here on the round has answered, so a later failure must not resume the
                // whiteboard as if nothing had been sent.
                roundAnswered = true;

                var trace = resp?["trace"] as JArray;
                // without trace_cursor the announcements are counted from the end of the trace
                var cur = resp?["trace_cursor"];
                // For example, with a 12-entry trace and no trace_cursor, from is 12 and only
                // announcements past the trace are posted.
                var from = cur != null && cur.Type == JTokenType.Integer ? (int)cur : trace?.Count ?? 0;
                PostAnnouncements(resp, conv, from);

                var pending = resp?["pending_approval"];
                var pendingCT = resp?["pending_client_tools"];
                // A further approval, then a question, then client tools take precedence over a
                // final answer; each leaves the run open and returns.
                if (pending != null && pending.Type != JTokenType.Null)
                {
                    if (cr != null) cr.Pending = pending;
                    PostTo(conv, new { type = "pending", approval = pending });
                    return;
                }
                // The next question of the round comes up as a card the same way.
                var pq = resp?["pending_question"] as JObject;
                if (pq != null)
                {
                    if (cr != null) cr.Question = pq;
                    PostTo(conv, new { type = "question", question = pq });
                    return;
                }
                if (pendingCT != null && pendingCT.Type != JTokenType.Null)
                {
                    var tools = pendingCT as JObject ?? new JObject();
                    var mode = approvalMode ?? "ask";
                    var trLen = trace?.Count ?? 0;
                    // When the client tools do not carry the run on, it is ended here, but only if
                    // it is still this conversation's run.
                    if (!await RunClientToolsAsync(tools, mode, trLen, epoch, false, conv, cr?.Meta, cr))
                        if (ReferenceEquals(RunFor(conv), cr))
                        {
                            EndRun(conv);
                        }
                    return;
                }

                // The finished round: its reasoning, its answer and the final payload.
                var reasoning = resp?["final_reasoning"];
                var finalReasoning = reasoning != null && reasoning.Type == JTokenType.String ? ((string)reasoning).Trim() : string.Empty;
                if (!string.IsNullOrEmpty(finalReasoning)) PostTo(conv, new { type = "event", kind = "think", payload = finalReasoning });
                var finalAnswer = resp?["answer"];
                if (finalAnswer != null && finalAnswer.Type != JTokenType.Null && !string.IsNullOrEmpty((string)finalAnswer))
                    RecordAnswerFor(conv, (string)finalAnswer, resp, cr?.Meta);
                PostTo(conv, new { type = "event", kind = "final", payload = resp });
                AckRendered(conv, resp);
                PostTo(conv, new { type = "done" });
                // A run that another has since replaced is left alone; only this approval's own
                // run is ended.
                if (ReferenceEquals(RunFor(conv), cr)) EndRun(conv);
            }
            catch (OperationCanceledException) when (cr != null && cr.Cts.IsCancellationRequested)
            {
                // Stop: this approval's round no longer counts for anything.
                if (cr.StopRequested && ReferenceEquals(RunFor(conv), cr))
                {
                    PostTo(conv, new { type = "done" });
                    EndRun(conv);
                }
            }
            // A free typed answer the back-end refused comes back as 400, and a bare error would
            // leave the question on screen with nothing to go on — so the question is put back.
            catch (HttpStatusException e) when (answer != null && e.Status == 400 && question != null)
            {
                // The kept question goes back on the card with BadAnswerText, since the run's slot
                // was emptied before sending.
                if (cr != null) cr.Question = question;
                PostTo(conv, new { type = "question", question = question, message = BadAnswerText });
            }
            catch (AccountChangedException ace)
            {
                Log.Write("ApproveAsync: " + ace.Message);
                PostTo(conv, new { type = "error", message = (answer != null ? "Your answer" : "Your approval") + " was not sent: the account signed in here changed while it waited for the appliance." });
                if (cr != null && ReferenceEquals(RunFor(conv), cr)) { cr.Pending = card; cr.Question = question; }
                ContinueWhiteboard(conv);
            }
            catch (Exception e)
            {
                PostTo(conv, new { type = "error", message = e.Message });
                // Once the round has answered, the whiteboard is not resumed a second time.
                if (!roundAnswered && cr != null && ReferenceEquals(RunFor(conv), cr)) { cr.Pending = card; cr.Question = question; }
                if (!roundAnswered) ContinueWhiteboard(conv);
            }
            finally
            {
                if (--_approvesInFlight == 0) PostTo(conv, new { type = "running", running = false });
                // Runs after every path, early returns included, so the sign-out hold sees the run
                // end.
                await RunStoppedWorkingAsync();
            }
        }

        async Task DictationAsync(JObject msg)
        {
            var reply = new JObject { ["type"] = "transcribed", ["id"] = msg["id"] };
            try
            {
                var tok = TokenStore.Get();
                // the account the recording belongs to
                var asked = AccountOf(tok);
                _client.SetToken(tok);
                var audioB64 = (string)msg["audio"] ?? string.Empty;
                byte[] bytes = audioB64.Length == 0 ? new byte[0] : Convert.FromBase64String(audioB64);
                // size cap BEFORE sending the multipart upload — rejects e.g. an 80MB paste fast
                if (bytes.Length > 26214400) throw new InvalidOperationException("audio too large (max 25MB)");
                var mime = (string)msg["mime"];
                var lang = (string)msg["language"];
                // Only a two- or three-letter lowercase language code is passed on; anything else
                // lets the service choose.
                if (lang != null && !System.Text.RegularExpressions.Regex.IsMatch(lang, "^[a-z]{2,3}$")) lang = null;
                string text = bytes.Length == 0
                    ? string.Empty
                    : await _client.TranscribeAsync(bytes, string.IsNullOrEmpty(mime) ? "audio/webm" : mime, lang) ?? string.Empty;
                // sign in as someone else while the words were being written — drop them rather
                // than put another account's dictation into this one's box
                if (AccountOf(TokenStore.Get()) != asked)
                {
                    Log.Write("dictation: the words were dropped — the account signed in changed while they were written.");
                    reply["text"] = string.Empty;
                }
                else reply["text"] = text;
            }
            catch (Exception e)
            {
                reply["text"] = string.Empty;
                reply["error"] = e.Message;
            }
            // Always posted, with the request's id, so the waiting box is answered even on
            // failure.
            Post(reply);
        }

        async Task TranscribeAsync(string audioB64, string mime)
        {
            try
            {
                // Empty audio answers with empty text and never calls the service.
                if (string.IsNullOrEmpty(audioB64)) { Post(new { type = "transcribed", text = "" }); return; }
                var bytes = Convert.FromBase64String(audioB64);
                if (bytes.Length == 0) { Post(new { type = "transcribed", text = "" }); return; }
                if (bytes.Length > 26214400) { Post(new { type = "transcribed", text = "", error = "audio too large (max 25MB)" }); return; }
                var tok = TokenStore.Get();
                var spoke = AccountOf(tok);
                _client.SetToken(tok);
                var text = await _client.TranscribeAsync(bytes, string.IsNullOrEmpty(mime) ? "audio/webm" : mime);
                if (AccountOf(TokenStore.Get()) != spoke)
                {
                    // signed in as someone else while it was being written — the words were said
                    // into the old account's box, so they do not go to the new one's
                    Log.Write("transcribe: the text was dropped — the account signed in changed while it was transcribed.");
                    Post(new { type = "transcribed", text = "" });
                }
                else Post(new { type = "transcribed", text = text ?? string.Empty });
            }
            catch (Exception e) { Post(new { type = "transcribed", text = "", error = e.Message }); }
        }

        async Task SignInAsync()
        {
            // This flag is not locked; it keeps repeat clicks out only while they arrive on the
            // same thread.
            if (_signingIn)
            {
                Log.Write("sign-in: one is already under way — this click starts no second one");
                return;
            }
            _signingIn = true;
            try { await SignInOnceAsync(); }
            finally { _signingIn = false; }
        }

        async Task SignInOnceAsync()
        {
            var opts = await GetOptionsAsync();
            var curUrl = opts.NormalizedBaseUrl;
            string user, pass;
            // Server URL first: each deployment has its own domains, so the domain picker
            // below has to already be pointed at the right server.
            var answer = await PromptTextAsync("BrariBex Sign In", "BrariBex server URL", curUrl, password: false);
            var url = answer?.Trim();
            if (string.IsNullOrEmpty(url)) return;
            if (!string.Equals(url, curUrl, StringComparison.OrdinalIgnoreCase))
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // The URL is saved on the main thread because the options page requires it.
                opts.BaseUrl = url;
                opts.SaveSettingsToStorage();
                BrariBexPackage.Instance?.RefreshSettings();
            }
            // The probe carries no token: domains and login are asked of the new server before any
            // account is known.
            var probe = new BackendClient(url, null);

            // Which directory to sign in through: fetched first, before the account is even
            // known, so someone who has never signed in on this machine still gets a picker.
            // Any older server without the endpoint just means one directory.
            string domain = null;
            JArray domains = null;
            // Any failure listing domains is taken as a server with a single directory, and the
            // picker is skipped.
            try { domains = await probe.DomainsAsync(); } catch { }
            if (domains != null && domains.Count > 0)
            {
                var lastDomain = GetPref("lastDomain") ?? string.Empty;
                var domObjs = domains.OfType<JObject>().ToList();
                var lastName = domObjs.FirstOrDefault(d => (string)d["id"] == lastDomain)?["name"]?.ToString();
                var names = new List<string>();
                // The directory used last comes first and is preselected, then the local account,
                // then the rest.
                if (!string.IsNullOrEmpty(lastName))
                {
                    names.Add(lastName);
                    names.Add("Local account");
                    names.AddRange(domObjs.Select(d => (string)d["name"]).Where(n => n != lastName));
                }
                else
                {
                    names.Add("Local account");
                    names.AddRange(domObjs.Select(d => (string)d["name"]));
                }
                var picked = await PromptChoiceAsync("Sign in with…", "Choose how to sign in:", names, names[0]);
                if (picked == null) return;
                // A name missing from the list leaves domain null, which signs in as a local
                // account.
                if (picked != "Local account")
                    domain = domObjs.FirstOrDefault(d => (string)d["name"] == picked)?["id"]?.ToString();
            }

            // The last user name signed in with is offered again.
            user = GetPref("lastUser") ?? string.Empty;
            answer = await PromptTextAsync("BrariBex Sign In", domain != null ? "Directory (AD) username" : "BrariBex username", user, password: false);
            user = answer?.Trim();
            if (string.IsNullOrEmpty(user)) return;
            pass = await PromptTextAsync("BrariBex Sign In", "Password for " + user, string.Empty, password: true);
            if (string.IsNullOrEmpty(pass)) return;

            try
            {
                var r = await probe.LoginAsync(user, pass, domain);
                var token = r.Item1; var role = r.Item2;
                // An empty token together with a pending factor means the password was accepted
                // and a second factor is still required.
                if (string.IsNullOrEmpty(token) && probe.PendingMfa != null)
                {
                    var mfa = probe.PendingMfa;
                    if (mfa.Enrol)
                    {
                        await NotifyAsync("This server requires a second sign-in factor and your account has "
                            + "none yet. Set it up in your browser at " + url + "/settings (Settings → Second "
                            + "sign-in factor), then sign in here again.", OLEMSGICON.OLEMSGICON_WARNING);
                        return;
                    }
                    var attempts = 0;
                    // At most three codes are asked for. The first two failures show a warning and
                    // allow another try; the third is rethrown and ends as a failed sign-in.
                    while (attempts < 3 && string.IsNullOrEmpty(token))
                    {
                        answer = await PromptTextAsync("BrariBex Sign In", "Code from your authenticator app for " + mfa.Username + " (or a recovery code)", string.Empty, password: false);
                        // An empty code cancels the sign-in without a message.
                        var code = answer?.Trim(); if (string.IsNullOrEmpty(code)) return;
                        try { r = await probe.MfaVerifyAsync(mfa.MfaToken, code); token = r.Item1; role = r.Item2; }
                        catch (Exception ex) when (attempts < 2) { await NotifyAsync("BrariBex: " + ex.Message, OLEMSGICON.OLEMSGICON_WARNING); }
                        attempts++;
                    }
                }
                if (string.IsNullOrEmpty(token)) throw new Exception("no access_token in response");
                // The token is stored before the client is replaced, so SendStateAsync sees the
                // new account.
                TokenStore.Set(token);
                _client = new BackendClient(url, token);
                SetPref("lastUser", user);
                SetPref("lastDomain", domain ?? string.Empty);
                SetPref("role", role ?? "user");
                await SendStateAsync();
                await NotifyAsync("BrariBex: signed in as " + user + " @ " + url, OLEMSGICON.OLEMSGICON_INFO);
            }
            catch (Exception e) { await NotifyAsync("Sign-in failed: " + e.Message, OLEMSGICON.OLEMSGICON_CRITICAL); }
        }

        // Conversations are stored per account. On first use the old machine-wide file
        // is adopted for whoever signed in first, so nobody's history vanishes.
        // Runs before anything is answered with a user-visible number or a title the
        // user has typed, on every action — so a first answer can never be filed under
        // the global name for a moment and then moved.
        async Task EnsureLoadedAsync()
        {
            if (_loaded) return;
            // Binding the store sets _loaded, so this runs once until something unbinds it.
            await SyncConversationStoreAsync(TokenStore.Get());
        }

        // (Re)bind the conversation store to the current account + base URL + solution. A
        // no-op unless something actually changed.
        async Task SyncConversationStoreAsync(string token)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            await SyncClientBaseAsync();
            // The solution root is fixed on first bind; without an open solution it is "global".
            if (_storeRoot == null) _storeRoot = (await SafeWorkspaceAsync())?.Root ?? "global";
            if (GetPref(LegacyOwnerPref) == null)
                SetPref(LegacyOwnerPref, _accountAtOpen ?? string.Empty);
            // an expired token files under no account, unless a sign-out hold still keeps it
            var account = !string.IsNullOrEmpty(token) && (!IsExpired(token) || _signOutHold.Hold(token)) ? AccountOf(token) : null;
            var key = ConversationStoreKey(account, _client?.BaseUrl, _storeRoot);
            // Same key means the same store, so nothing is torn down or reloaded.
            if (_loaded && key == _storeKey) return;
            var hadLoaded = _loaded;
            if (hadLoaded)
            {
                Persist();
                // Raising the epoch makes every reply still in flight for the old store drop
                // itself; the runs are cancelled and forgotten before the new store loads.
                _accountEpoch++;
                _transcriptCap = null;
                foreach (var r in _runs.Values) r.Cts.Cancel();
                _runs.Clear();
                LetGoOf(null);
            }
            _loaded = true;
            _storeKey = key; _storeBase = _client?.BaseUrl;
            AdoptLegacyStore(account);
            _convId = NewId(); _history = new List<ConversationTurn>();
            var stored = LoadConversations(out _, out _storeLine);
            // The first stored conversation becomes the open one; with none stored, a fresh id and
            // empty history stay.
            if (stored.Count > 0) { _convId = stored[0].Id ?? _convId; _history = stored[0].Turns ?? new List<ConversationTurn>(); }
            if (hadLoaded)
            {
                // The screen is cleared and refilled only on a switch; on first load the caller
                // draws it.
                Post(new { type = "clear", keep = true });
                if (_history.Count > 0) Post(new { type = "restore", turns = _history });
                SayStoreLine();
                SyncRunState();
                PickUpRunsAsync();
            }
        }

        // The old one-file store of this solution is moved into place for the account that owned
        // it, unless that account already has a store of its own here.
        void AdoptLegacyStore(string account)
        {
            try
            {
                // Only the recorded owner of the old file adopts it; any other account starts
                // without it.
                if (string.IsNullOrEmpty(account) || _storeKey == null || account != GetPref(LegacyOwnerPref)) return;
                var old = Path.Combine(StoreDir, "conversations", HashKey(_storeRoot) + ".json");
                var cur = ConvPath;
                // An account's existing store is never overwritten; the old file then stays where
                // it is.
                if (File.Exists(old) && !File.Exists(cur)) File.Move(old, cur);
            }
            catch { }
        }

        // The subject a token was issued to — the only part of an access token the chat reads,
        // to tell which account a store or a reply belongs to
        internal static string AccountOf(string token)
        {
            try
            {
                var parts = (token ?? string.Empty).Split('.');
                // A token needs at least a header and a payload segment; anything shorter, or not
                // parseable, has no account.
                if (parts.Length < 2) return null;
                var payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
                // user_id is preferred, with sub as the fallback; an empty value counts as no
                // account.
                var who = (string)payload["user_id"] ?? (string)payload["sub"];
                return string.IsNullOrEmpty(who) ? null : who;
            }
            catch { return null; }
        }

        // name + server, the same shape as the store's own key, for one document
        internal static string DocOwner(string token, string backend)
        {
            var acct = AccountOf(token);
            return string.IsNullOrEmpty(acct) ? null : acct + "@" + (backend ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();
        }

        // Account + server + solution decide whose chat this is and where. The store directory
        // stays separate on purpose: the legacy file names still use HashKey of the root alone.
        internal static string ConversationStoreKey(string account, string backend, string solution)
        {
            // No account means no key, so no store can be bound for a signed-out user.
            if (string.IsNullOrEmpty(account)) return null;
            var b = (backend ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();
            // Lines separate the parts so that no account and server pair can run into one
            // another's key.
            return HashKey(account + "\n" + b + "\n" + (solution ?? "global"));
        }
    }
}

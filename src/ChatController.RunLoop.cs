using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public sealed partial class ChatController
    {
        private const string NotThisAccountTools = "This machine's tools were not run: the account signed in here is not the one that started this task.";

        /// <summary>
        /// One live-stream event the run loop does not act on itself: learns the run id and the meta frame, records
        /// follow-ups, counts the buffer position and shows the event. Never throws.
        /// </summary>
        private Task StreamEventAsync(string conv, RunState run, LoopEvent ev)
        {
            try
            {
                var d = ev.Payload as JObject;
                // A "t" field in the payload overrides the event's own kind.
                string kind = Str(d?["t"]) ?? ev.Kind;
                switch (kind)
                {
                    case "meta": run.Meta = d; return Task.CompletedTask;
                    // These are neither counted nor shown.
                    case "ping": case "done": case "error": return Task.CompletedTask;
                    case "checkpoint": run.SeenInBuffer++; return Task.CompletedTask;
                    case "run_id":
                    case "decided":
                        var id = ev.Payload?.Type == JTokenType.String ? (string)ev.Payload : d?["run_id"]?.Type == JTokenType.String ? (string)d["run_id"] : null;
                        // Only the first run id is kept; it is removed from the alternate ids so
                        // it is not tracked twice.
                        if (run.RunId == null && !string.IsNullOrEmpty(id)) { run.RunId = id; lock (run) run.AltIds.Remove(id); }
                        break;
                    case "followup": RecordFollowupFor(conv, ev.Payload); break;
                }
                run.SeenInBuffer++;
                PostTo(conv, new { type = "event", kind, payload = ev.Payload });
            }
            catch (Exception ex) { Log.Error("StreamEvent", ex); }
            return Task.CompletedTask;
        }

        /// <summary>
        /// At a tool checkpoint: tell the panel, for each tool step the run's messages claim, whether this
        /// machine's journal shows it done, only begun, or not at all. Never throws.
        /// </summary>
        private Task LedgerInfoAsync(string conv, IReadOnlyList<ChatLedger.Claim> claims)
        {
            try
            {
                // Nothing is posted when there are no claims.
                if (claims == null || claims.Count == 0) return Task.CompletedTask;
                var items = claims.Select(c =>
                {
                    var source = Journal.Find(c.CallId, out var e);
                    return new { messageId = c.MessageId, callId = c.CallId, tool = c.Tool,
                        source = source == JournalSource.Done ? "done" : source == JournalSource.Intent ? "intent" : "none",
                        summary = e?.DataSummary };
                }).ToList();
                PostTo(conv, new { type = "ledger", items });
            }
            catch (Exception ex) { Log.Error("Ledger", ex); }
            return Task.CompletedTask;
        }

        /// <summary>
        /// One tool round: run each call here (journaled, token-checked, confirmed in ask mode), keep the round for a
        /// repost, send the results and carry on from the reply. True while the run waits on the person.
        /// </summary>
        private async Task<bool> RunClientToolsAsync(JObject tools, string mode, int tracePos, int epoch, bool announced,
            string conv, JObject meta, RunState run)
        {
            // Without a run nothing can cancel the round.
            var ct = run?.Cts.Token ?? CancellationToken.None;
            string requestId = Str(tools?["request_id"]);
            string login = run != null ? RideNext.LoginFor(run) : TokenStore.Get();
            if (Stopped(run, ct)) return await SettleAsync(conv, run, epoch, RideNext.Of("stopped"), tracePos);
            // The account changed since this round began; the round is dropped without posting.
            if (epoch != _accountEpoch) return false;
            if (requestId == null)
            {
                Log.Write("tool round without a request id — nothing was run");
                return ToolRoundEnded(conv, "The server asked for this machine's tools without a request id — nothing was run.");
            }
            if (login == null) return ToolRoundEnded(conv, NotThisAccountTools);
            if (_signOutHold.Held || IsExpired(login)) { StopForRefusal(conv); PostTo(conv, new { type = "done" }); return false; }

            // A request is run here once: a redelivered one re-sends its stored round, one begun and never
            // finished is not run again.
            Round round = null;
            if (run != null) lock (run) run.Rounds.TryGetValue(requestId, out round);
            if (round == null)
            {
                // Handled but no stored round means an earlier attempt began and never finished;
                // its tools may have partly run, so none are run again.
                if (run != null && run.Handled.Contains(requestId))
                    return ToolRoundEnded(conv, "This machine's tools for this step were already started here and did not finish, so they were not run again.");
                run?.Handle(requestId);

                var opts = await GetOptionsAsync();
                string root = (await SafeWorkspaceAsync())?.Root;
                var executor = new LocalToolExecutor(root);
                var context = new JObject { ["cap_enforcement"] = opts.EnforceCapabilityTokens, ["conversation_id"] = conv };
                if (!string.IsNullOrEmpty(root)) context["cwd"] = root;
                context["client_caps"] = ClientCapabilities.Json;
                BoxKey key = opts.EnforceCapabilityTokens ? await EnsureBoxKeyAsync() : null;
                if (!announced) PostTo(conv, new { type = "event", kind = "client_tools", payload = tools });

                var results = new Dictionary<string, ToolResult>();
                foreach (var received in (tools["calls"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var call = received;
                    string callId = Str(call["id"]) ?? Str(call["call_id"]), name = Str(call["name"]);
                    var args = call["arguments"] as JObject;
                    if (call["arguments"]?.Type == JTokenType.String)
                    {
                        // Dates are not parsed, so date-like argument strings stay the exact text
                        // sent. Malformed JSON gives null args.
                        args = ParseNoDates((string)call["arguments"]) as JObject;
                        // The call is cloned before its string arguments are replaced by the
                        // parsed object, so the received tools object stays as it came.
                        call = (JObject)call.DeepClone();
                        call["arguments"] = args;
                    }
                    // Without an id no result can be keyed, so the call is neither journaled nor
                    // answered.
                    if (callId == null) { Log.Write("tool call without an id skipped: " + name); continue; }
                    // Intent is journaled before the stop check and before running, so a stop or
                    // crash still leaves the call marked as begun.
                    Journal.Intent(conv, run?.RunId, requestId, callId, name, args);
                    if (Stopped(run, ct)) return await SettleAsync(conv, run, epoch, RideNext.Of("stopped"), tracePos);

                    ToolResult result;
                    string refused;
                    // An unknown tool still gets a failed result, so the reply answers every call
                    // with an id.
                    if (!LocalToolExecutor.MachineTools.Contains(name)) result = new ToolResult("unknown tool " + name, false);
                    else if ((refused = CapRefusal(opts, key, call, name, args, requestId, callId, _seenNonces)) != null)
                    {
                        Log.Write("tool call " + callId + " (" + name + ") refused: " + refused);
                        PostTo(conv, new { type = "notice", text = "A " + name + " call was refused on this machine: its capability token did not verify (" + refused + ")." });
                        result = new ToolResult("Refused on this machine: its capability token did not verify (" + refused + ").", false);
                    }
                    else if (mode != "auto" && !await ConfirmedAsync(call, name, args))
                        result = new ToolResult("The person declined to run " + name + " on this machine.", false);
                    else
                    {
                        // Moves off the calling thread before the tool runs; confirmation dialogs
                        // above run on the original context.
                        await TaskScheduler.Default;
                        try { result = await executor.ExecuteAsync(name, args, ct); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return await SettleAsync(conv, run, epoch, RideNext.Of("stopped"), tracePos); }
                        catch (Exception ex) { result = new ToolResult(ex.Message, false); }
                    }
                    // Only the first line of the observation is journaled; a null observation
                    // becomes an empty summary.
                    Journal.Done(conv, run?.RunId, requestId, callId, name, result.Success,
                        (result.Observation ?? "").Split('\n')[0]);
                    // A repeated call id overwrites the earlier result under that key.
                    results[callId] = result;
                }

                // The round is stored only after every call finished; from then on a redelivery
                // re-sends these results without running anything.
                round = new Round { RequestId = requestId, Results = results, Mode = mode, Context = context, Supervisor = run?.Supervisor };
                if (run != null) lock (run) { run.Rounds[requestId] = round; run.LastRound = requestId; }
            }

            // The dialogs and tools may have taken minutes.
            if (Stopped(run, ct)) return await SettleAsync(conv, run, epoch, RideNext.Of("stopped"), tracePos);
            if (epoch != _accountEpoch) return false;
            // Re-read after the dialogs and tools, since the account may have changed meanwhile.
            login = run != null ? RideNext.LoginFor(run) : TokenStore.Get();
            if (login == null) return ToolRoundEnded(conv, NotThisAccountTools);

            _client.SetToken(login);
            JObject resp;
            try
            {
                resp = await WhileModelWaitAsync(conv, run, epoch, () => WhileRoundPreviewedAsync(conv, run, epoch,
                    () => _client.ToolResultAsync(round.RequestId, round.Results, round.Mode, round.Context, round.Supervisor, ct, on => WaitingOn(conv, on))));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return await SettleAsync(conv, run, epoch, RideNext.Of("stopped"), tracePos);
            }
            catch (UnauthorizedAccessException)
            {
                return await SettleAsync(conv, run, epoch, await RefusedWhileRidingAsync(), tracePos);
            }
            catch (Exception e) when (run != null && (TroubleOf(e, e.Message) != null || Recovery.IsTransport(e)))
            {
                // The results may or may not have landed: the ride-out finds out, and reposts if need be.
                var trouble = TroubleOf(e, e.Message) ?? new Trouble { Restart = true, Cause = e.Message };
                return await SettleAsync(conv, run, epoch, await RideOutAsync(conv, run, epoch, trouble), tracePos);
            }
            // The account may have changed while the results were being posted.
            if (epoch != _accountEpoch) return false;
            return await ContinueWithAsync(conv, run, epoch, resp, tracePos, false);
        }

        private static bool Stopped(RunState run, CancellationToken ct) => (run != null && run.StopRequested) || ct.IsCancellationRequested;

        private bool ToolRoundEnded(string conv, string message)
        {
            PostTo(conv, new { type = "error", message });
            PostTo(conv, new { type = "done" });
            return false;
        }

        /// <summary>Ask mode: writes are shown as a diff and confirmed, commands confirmed, reads run as they are.</summary>
        private async Task<bool> ConfirmedAsync(JObject call, string name, JObject args)
        {
            try
            {
                // Reads run without asking even in ask mode.
                if (name == "read_file" || name == "list_dir") return true;
                return name == "write_file" || name == "apply_patch" ? await ConfirmWriteAsync(call) : await ConfirmToolAsync(name, args);
            }
            catch (Exception ex) { Log.Write("confirmation failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// The capability check of one call: null when it may run, else the reason it is refused. With enforcement
        /// off nothing is checked; an unsigned box runs calls only with "Allow unsigned (dev)".
        /// </summary>
        internal static string CapRefusal(BrariBexOptionsPage opts, BoxKey key, JObject call, string name, JObject args,
            string requestId, string callId, HashSet<string> seenNonces)
        {
            if (!opts.EnforceCapabilityTokens) return null;
            // With enforcement on, every call is refused until a box key exists.
            if (key == null) return "no_box_key";
            if (!key.Signing)
            {
                // An unsigned box runs calls unverified only with the dev option on; each such
                // call is logged.
                if (!opts.AllowUnsignedDev) return "unsigned_box";
                Log.Write("tool call " + callId + " runs unverified: the box does not sign and Allow unsigned (dev) is on");
                return null;
            }
            // The token may arrive as an object or as a JSON string; an unparseable string counts
            // as missing.
            var cap = call["cap"] as JObject ?? (call["cap"]?.Type == JTokenType.String ? ParseNoDates((string)call["cap"]) as JObject : null);
            string sig = Str(call["cap_sig"]);
            if (cap == null || string.IsNullOrEmpty(sig)) return "missing_token";
            CapResult r;
            // The nonce set is shared across rounds and passed to verification, so access is
            // serialized.
            lock (seenNonces)
                r = CapVerify.Verify(cap, sig, new CapVerifyParams { PubPem = key.PublicPem, KeyId = key.KeyId, Tool = name, Args = args,
                    RequestId = requestId, CallId = callId, SeenNonces = seenNonces });
            return r.Ok ? null : r.Reason;
        }

        private static JToken ParseNoDates(string json)
        {
            try { return JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None }); }
            catch { return null; }
        }
    }
}

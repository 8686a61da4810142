/*
 * Recovers and follows agent runs on the server after a round is interrupted, and downloads
 * documents the server renders. ResumeAndFollowAsync, FollowAsync and RepostAsync each return a
 * RideNext outcome. SettleAsync turns that outcome into posts to the conversation's panel, using
 * ContinueWithAsync for result payloads. After a restart, PickUpRunsAsync lists the server's runs
 * and starts TakeUpAsync, OfferPauseBackAsync or EndInterruptedAsync for each one. KnowRun and
 * Claim keep a run from being taken up twice. Shared state lives in _runs, _knownRuns and
 * _accountEpoch. Each client call sets the run's token first, and the epoch is checked again after
 * awaits so that a switch of account stops the work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public sealed partial class ChatController
    {
        /// <summary>
        /// Resume a run on the server and follow its stream again. A 202 may name a new run id to attach to,
        /// a 409 means the run is already going and is simply followed; anything else is retried or refused.
        /// </summary>
        private async Task<RideNext> ResumeAndFollowAsync(string conv, RunState run, string runId)
        {
            (int status, JToken body, int? retry) r;
            // Building the body, looking up the login and making the HTTP call share one try. Any
            // failure among them becomes "stopped" when the run was cancelled, and otherwise a
            // transient retry.
            try
            {
                var resume = await ResumeBodyAsync(conv, run);
                string loginResume = RideNext.LoginFor(run);
                // When RideNext.LoginFor yields null, the ride ends as AccountChanged before any
                // token is set or any request is sent.
                if (loginResume == null) return RideNext.AccountChanged();
                _client.SetToken(loginResume);
                r = await _client.ResumeRunAsync(runId, resume, run.Cts.Token);
            }
            catch
            {
                return run.Cts.IsCancellationRequested
                    ? RideNext.Of("stopped")
                    : RideNext.Again(true, null, null);
            }
            Log.Write("ride-out: resume " + runId + " -> HTTP " + r.status);
            // On 202 the counters are reset so that FollowAsync counts the new stream from
            // position zero. Without the reset, events in the new buffer would be skipped as if
            // already shown.
            if (r.status == 202)
            {
                var obj = r.body as JObject;
                LearnIds(run, obj);
                run.FinalSeen = false;
                run.SeenInBuffer = 0;
                // The server's run_id is used only when it is a JSON string; otherwise the id that
                // was resumed is followed.
                var rid = obj?["run_id"];
                return await FollowAsync(conv, run, (rid != null && rid.Type == JTokenType.String) ? (string)rid : runId);
            }
            // On 409 the counters are kept, so events already shown from this run's buffer are
            // skipped again.
            if (r.status == 409)
            {
                return await FollowAsync(conv, run, runId);
            }
            if (r.status == 401)
            {
                return await RefusedWhileRidingAsync();
            }
            // Any other status retries, and only a 5xx counts as transient. For example, 429 gives
            // Again(false, null, retry), passing the server's retry hint on.
            return RideNext.Again(r.status >= 500, null, r.retry);
        }

        /// <summary>
        /// Tune into a run's stream. Events already shown are skipped: a "Reattached" notice names where the
        /// server's buffer resumes, and every other event counts one position in it. A lost connection ends
        /// the follow with whatever arrived, so the caller can decide what to make of it.
        /// </summary>
        private async Task<RideNext> FollowAsync(string conv, RunState run, string streamRunId)
        {
            CancellationToken ct = run.Cts.Token;
            JObject final = null;
            JObject error = null;
            ParkedException parked = null;
            bool sawDone = false;
            // at is the buffer position reached in this stream. seen is how many positions earlier
            // follows already posted.
            int at = 0;
            int seen = run.SeenInBuffer;
            string login = RideNext.LoginFor(run);
            if (login == null) return RideNext.AccountChanged();
            _client.SetToken(login);
            try
            {
                // The callback runs once per event. The control kinds (meta, done, final, parked,
                // error and ping) are recorded or dropped and never advance at.
                await _client.AttachRunAsync(streamRunId, ev =>
                {
                    var payload = ev.Payload as JObject;
                    if (ev.Kind == "meta") return Task.CompletedTask;
                    if (ev.Kind == "done")
                    {
                        sawDone = true;
                        return Task.CompletedTask;
                    }
                    if (ev.Kind == "final")
                    {
                        final = payload;
                        return Task.CompletedTask;
                    }
                    if (ev.Kind == "parked")
                    {
                        parked = ParkedException.From(payload, null);
                        LearnIds(run, payload);
                        return Task.CompletedTask;
                    }
                    if (ev.Kind == "error")
                    {
                        error = payload ?? new JObject();
                        return Task.CompletedTask;
                    }
                    if (ev.Kind == "ping") return Task.CompletedTask;

                    // Only a notice whose message matches ReattachedHead is read as a position
                    // marker. Other notices count as ordinary events.
                    string message = ev.Kind == "notice" ? Str(payload?["message"]) : null;
                    Match head = message != null ? ReattachedHead.Match(message) : null;
                    if (head != null && head.Success)
                    {
                        // The marker moves at to the server's resume point and is posted only when
                        // it lies past seen. For example, with seen 5 and a marker of 3, the
                        // marker is hidden. The next two events (positions 3 and 4) are skipped,
                        // and the event at position 5 is posted with SeenInBuffer becoming 6.
                        at = int.Parse(head.Groups[1].Value);
                        if (at > seen)
                        {
                            run.SeenInBuffer = at;
                            PostTo(conv, new { type = "event", kind = ev.Kind, payload = ev.Payload });
                        }
                        return Task.CompletedTask;
                    }
                    // The post-increment compares the old position, then advances at whether or
                    // not the event is skipped.
                    if (at++ < seen) return Task.CompletedTask;
                    run.SeenInBuffer = at;
                    // The followup is recorded before it is posted to the panel.
                    if (ev.Kind == "followup") RecordFollowupFor(conv, ev.Payload);
                    PostTo(conv, new { type = "event", kind = ev.Kind, payload = ev.Payload });
                    return Task.CompletedTask;
                }, ct);
            }
            catch (UnauthorizedAccessException)
            {
                // An UnauthorizedAccessException from the attach goes to RefusedWhileRidingAsync,
                // like a 401 on resume.
                return await RefusedWhileRidingAsync();
            }
            catch (Exception ex)
            {
                // Cancellation wins. Without a final, transport failures and 5xx statuses retry as
                // transient and other failures retry as not transient. If a final already arrived,
                // control falls through and that final is used despite the failure.
                if (ct.IsCancellationRequested) return RideNext.Of("stopped");
                if (final == null)
                {
                    bool transient = Recovery.IsTransport(ex) || (ex is HttpStatusException hs && hs.Status >= 500);
                    return RideNext.Again(transient, null, null);
                }
            }
            // A final takes precedence over parked, error and done. Bare is true when at is still
            // 0, meaning no counted event and no nonzero marker came through this follow.
            if (final != null)
            {
                run.FinalSeen = true;
                LearnIds(run, final);
                return new RideNext { Kind = "result", Data = final, Via = "attach", Bare = at == 0 };
            }
            if (ct.IsCancellationRequested) return RideNext.Of("stopped");
            if (parked != null)
            {
                // A parked run retries as transient unless its reason is model_unavailable.
                return RideNext.Again(parked.Reason != "model_unavailable", parked, null);
            }
            if (error != null)
            {
                string text = Str(error["error"]);
                // A "run not found" error (matched without regard to case) retries as not
                // transient. Any other error ends the run with the server's error_id.
                if (text != null && Regex.IsMatch(text, "run not found", RegexOptions.IgnoreCase))
                {
                    return RideNext.Again(false, null, null);
                }
                return new RideNext { Kind = "error", ErrorId = Str(error["error_id"]) };
            }
            // A stream that says done without a final or error is an error with no id. A stream
            // that just ended retries as transient.
            if (sawDone) return new RideNext { Kind = "error" };
            return RideNext.Again(true, null, null);
        }

        /// <summary>
        /// Send a round's tool results again — the round the request names, or else the last one. A reply
        /// that only points back at a card this run already handled is treated as no answer.
        /// </summary>
        private async Task<RideNext> RepostAsync(string conv, RunState run, string requestId)
        {
            Round round;
            // A null request id is looked up as the empty string. When that round isn't found, the
            // last round is used if one is recorded.
            if (!run.Rounds.TryGetValue(requestId ?? string.Empty, out round) && run.LastRound != null)
            {
                run.Rounds.TryGetValue(run.LastRound, out round);
            }
            // With no round to send, the outcome is a non-transient retry.
            if (round == null) return RideNext.Again(false, null, null);
            string login = RideNext.LoginFor(run);
            if (login == null) return RideNext.AccountChanged();
            _client.SetToken(login);
            try
            {
                JObject r = await _client.ToolResultAsync(round.RequestId, round.Results, round.Mode, round.Context, round.Supervisor, run.Cts.Token,
                    on => WaitingOn(conv, on));
                // Collects the ids of any approval, client-tool request or question in the reply.
                // If any of them is already in run.Handled, the reply only points back at finished
                // work.
                var pendingIds = new[]
                {
                    (string)(r?["pending_approval"] as JObject)?["approval_id"],
                    (string)(r?["pending_client_tools"] as JObject)?["request_id"],
                    (string)(r?["pending_question"] as JObject)?["request_id"],
                };
                if (pendingIds.Any(x => !string.IsNullOrEmpty(x) && run.Handled.Contains(x)))
                {
                    return RideNext.Again(false, null, null);
                }
                // Ids are learned only from a reply that is accepted.
                LearnIds(run, r);
                return new RideNext { Kind = "result", Data = r, Via = "repost" };
            }
            catch (OperationCanceledException)
            {
                return RideNext.Of("stopped");
            }
            catch (ParkedException p)
            {
                // A parked run retries as transient unless it waits for model_unavailable, the
                // same rule FollowAsync uses.
                return RideNext.Again(p.Reason != "model_unavailable", p, null);
            }
            catch (StillDownException)
            {
                return RideNext.Again(true, null, null);
            }
            catch (UnauthorizedAccessException)
            {
                return await RefusedWhileRidingAsync();
            }
            catch (HttpStatusException hs) when (hs.Status == 404 || hs.Status == 403)
            {
                // A 404 or 403 on the repost retries as not transient instead of ending with an
                // error.
                return RideNext.Again(false, null, null);
            }
            catch (AccountChangedException ace)
            {
                Log.Write("RepostAsync: " + ace.Message);
                return RideNext.AccountChanged();
            }
            catch (Exception ex)
            {
                // Any other failure ends the run with a message that carries the exception text.
                return new RideNext { Kind = "error", Message = "Local tool execution failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Act on a ride-out outcome in its conversation. Returns true when the run is kept waiting on the
        /// person (a card or an offer), false when it has ended.
        /// </summary>
        private async Task<bool> SettleAsync(string conv, RunState run, int epoch, RideNext next, int tracePos)
        {
            switch (next.Kind)
            {
                case "result":
                    // announced is true only for an attach result that counted events, so
                    // ContinueWithAsync is told whether the stream already showed the round.
                    return await ContinueWithAsync(conv, run, epoch, next.Data, tracePos, next.Via == "attach" && !next.Bare);
                case "offer":
                    // The offered run id is stored so that ResumeOfferedAsync accepts only this
                    // id.
                    if (run != null) run.Offer = next.RunId;
                    PostTo(conv, new { type = "resumeOffer", runId = next.RunId });
                    return true;
                case "stopped":
                    // The stop notice and done are posted only when the person asked to stop and
                    // this run is still the conversation's current one. Otherwise the stop is
                    // silent.
                    if (run != null && run.StopRequested && RunFor(conv) == run)
                    {
                        PostTo(conv, new { type = "event", kind = "think", payload = "(stopped)" });
                        PostTo(conv, new { type = "done" });
                    }
                    return false;
                case "error":
                    // Without a message, the panel gets endedUnexpectedly followed by done. With a
                    // message, it gets an error post alone, with no done.
                    if (string.IsNullOrEmpty(next.Message))
                    {
                        PostTo(conv, new { type = "endedUnexpectedly", errorId = next.ErrorId });
                        PostTo(conv, new { type = "done" });
                    }
                    else
                    {
                        PostTo(conv, new { type = "error", message = next.Message });
                    }
                    return false;
                default:
                    // The default case covers the retry outcomes. Restart means the task is gone.
                    // A cause is shown as an error, and otherwise the run ended unexpectedly with
                    // no id.
                    if (next.Restart)
                    {
                        PostTo(conv, new { type = "taskGone", message = TaskGoneText });
                        PostTo(conv, new { type = "done" });
                        return false;
                    }
                    if (!string.IsNullOrEmpty(next.Cause))
                    {
                        PostTo(conv, new { type = "error", message = next.Cause });
                    }
                    else
                    {
                        PostTo(conv, new { type = "endedUnexpectedly", errorId = (string)null });
                        PostTo(conv, new { type = "done" });
                    }
                    return false;
            }
        }

        /// <summary>
        /// Carry on from a run's reply: hand a waiting approval or question to the panel, run this machine's
        /// tools when the server asks for them, or post the final answer and close the round.
        /// </summary>
        private async Task<bool> ContinueWithAsync(string conv, RunState run, int epoch, JObject r, int tracePos, bool announced)
        {
            var trace = r?["trace"] as JArray;
            // Announcements from the trace are posted from tracePos onward before anything else.
            PostAnnouncements(r, conv, tracePos);
            // Checks run in order: approval, then question, then client tools, then the final
            // answer. The first one present decides the result. A JSON null counts as absent for
            // the approval and tools.
            JToken approval = r?["pending_approval"];
            if (approval != null && approval.Type != JTokenType.Null)
            {
                // The pending approval is kept on the run, so ResumeOfferedAsync and TakeUpAsync
                // don't end a run that still waits on the person.
                if (run != null) run.Pending = approval;
                PostTo(conv, new { type = "pending", approval = approval });
                return true;
            }
            var question = r?["pending_question"] as JObject;
            if (question != null)
            {
                if (run != null) run.Question = question;
                PostTo(conv, new { type = "question", question = question });
                return true;
            }
            JToken tools = r?["pending_client_tools"];
            if (tools != null && tools.Type != JTokenType.Null)
            {
                JToken cursor = r["trace_cursor"];
                // The trace position is the server's trace_cursor when it is an integer. Otherwise
                // it is the trace length, or 0 without a trace; a four-entry trace with no cursor
                // gives 4. The mode defaults to "ask" when there is no run.
                return await RunClientToolsAsync(
                    tools as JObject ?? new JObject(),
                    run?.Mode ?? "ask",
                    cursor != null && cursor.Type == JTokenType.Integer ? (int)cursor : trace?.Count ?? 0,
                    epoch, announced, conv, run?.Meta, run);
            }
            // Reasoning is trimmed, so reasoning that is only whitespace posts no think event.
            string reasoning = Str(r?["final_reasoning"])?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(reasoning))
            {
                PostTo(conv, new { type = "event", kind = "think", payload = reasoning });
            }
            string answer = Str(r?["answer"]);
            if (!string.IsNullOrEmpty(answer))
            {
                RecordAnswerFor(conv, answer, r, run?.Meta);
            }
            // The final event, acknowledgement and done are posted even when the answer is empty.
            PostTo(conv, new { type = "event", kind = "final", payload = r });
            AckRendered(conv, r);
            PostTo(conv, new { type = "done" });
            return false;
        }

        /// <summary>
        /// The person accepted the resume offered for the active conversation's run.
        /// </summary>
        private async Task ResumeOfferedAsync(string runId)
        {
            string conv = _convId;
            RunState run = RunFor(conv);
            // Only the id currently offered for the active conversation's run is accepted, so a
            // stale or repeated accept does nothing.
            if (run == null || string.IsNullOrEmpty(runId) || run.Offer != runId) return;
            int epoch = _accountEpoch;
            // The offer is cleared before the first await, so a second accept stops at the check
            // above.
            run.Offer = null;
            _client.SetToken(TokenStore.Get());
            await EnsureFreshTokenAsync();
            // If the account changed while the token was refreshed, the resume is dropped.
            if (epoch != _accountEpoch) return;
            // RunStarted is paired with RunStoppedWorkingAsync in the finally block, which runs on
            // every path after this point.
            _signOutHold.RunStarted();
            PostTo(conv, new { type = "running", running = true });
            bool kept = false;
            try
            {
                RideNext next = await RideOutAsync(conv, run, epoch, new Trouble { Restart = false, Resume = runId });
                kept = await SettleAsync(conv, run, epoch, next, 0);
            }
            catch (Exception ex)
            {
                PostTo(conv, new { type = "error", message = ex.Message });
            }
            finally
            {
                // The panel is tidied only while this run is still the conversation's. The run is
                // ended unless it is kept or still holds a pending approval or an offer.
                if (RunFor(conv) == run)
                {
                    PostTo(conv, new { type = "running", running = false });
                    if (!kept && run.Pending == null && run.Offer == null) EndRun(conv);
                }
                await RunStoppedWorkingAsync();
            }
        }

        /// <summary>
        /// Claim a run id for this bridge; false when it is blank or already claimed.
        /// </summary>
        private bool KnowRun(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // The lock guards _knownRuns because pick-up tasks run at the same time. HashSet.Add
            // returns false for an id already present.
            lock (_knownRuns)
            {
                return _knownRuns.Add(id);
            }
        }

        /// <summary>
        /// After a restart, read the appliance's runs and take up those that belong to this store's
        /// conversations: live ones are followed again, ones paused on the person are offered back, and ones
        /// that waited on this machine's tools are stopped.
        /// </summary>
        private async Task PickUpRunsAsync()
        {
            try
            {
                string token = TokenStore.Get();
                string account = AccountOf(token);
                // Pick-up proceeds only with an account, an unexpired token and a store key
                // matching this account, server and store root. Runs are never taken into another
                // account's conversations.
                if (string.IsNullOrEmpty(account) || IsExpired(token) || _storeKey == null
                    || _storeKey != ConversationStoreKey(account, _client?.BaseUrl, _storeRoot))
                {
                    return;
                }
                // The epoch is captured before any await and compared after listing, so a switch
                // of account in between ends pick-up.
                int epoch = _accountEpoch;
                var chats = new HashSet<string>(
                    LoadConversations(out _, out _, null).Select(c => c.Id).Where(id => id != null),
                    StringComparer.Ordinal);
                // With no stored conversations, the server is never asked.
                if (chats.Count == 0) return;
                _client.SetToken(token);
                var listed = await _client.ListRunsAsync(CancellationToken.None);
                // A status other than 200, a changed epoch or a null login ends pick-up without
                // touching any run.
                if (listed.Item1 != 200 || epoch != _accountEpoch || RideNext.LoginFor(token, account) == null) return;
                var runs = (listed.Item2 as JObject)?["runs"] as JArray ?? new JArray();
                foreach (JObject r in runs.OfType<JObject>())
                {
                    string conv = Str(r["conversation_id"]);
                    string runId = Str(r["run_id"]);
                    JToken state = r["state"];
                    // A run is live when its state is missing, null or "live" and done is
                    // explicitly false. A missing done gives null, which does not count as live.
                    bool live = (state == null || state.Type == JTokenType.Null || Str(state) == "live")
                        && r.Value<bool?>("done") == false;
                    string awaiting = PausedFor(r);
                    if (conv == null || runId == null || (!live && awaiting == null)) continue;
                    // KnowRun is called last, so a run id is claimed only after the conversation
                    // checks pass.
                    if (!chats.Contains(conv) || RunFor(conv) != null || !KnowRun(runId)) continue;
                    if (awaiting == "tools")
                    {
                        // Each handler is started without awaiting, so one slow run doesn't hold
                        // up the rest. Each handler checks the epoch and the conversation again
                        // itself.
                        _ = EndInterruptedAsync(conv, r, token, account, epoch);
                    }
                    else if (awaiting != null)
                    {
                        _ = OfferPauseBackAsync(conv, r, awaiting, token, account, epoch);
                    }
                    else
                    {
                        _ = TakeUpAsync(conv, r, token, account, epoch);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, and the runs stay unclaimed on the server.
                Log.Write("pick-up: the appliance's runs could not be read — " + ex.Message);
            }
        }

        /// <summary>
        /// Follow a run that was still working on the appliance when Visual Studio restarted.
        /// </summary>
        private async Task TakeUpAsync(string conv, JObject r, string token, string account, int epoch)
        {
            BrariBexOptionsPage options = await GetOptionsAsync();
            // Checked again after awaiting the options, since another path may have given the
            // conversation a run in the meantime.
            if (epoch != _accountEpoch || RunFor(conv) != null) return;
            // When Claim fails, the run id is released from _knownRuns so that a later pick-up can
            // consider the run again.
            if (!Claim(conv))
            {
                Log.Write("pick-up: run " + Str(r["run_id"]) + " is followed by another Visual Studio here — not followed twice");
                lock (_knownRuns)
                {
                    _knownRuns.Remove(Str(r["run_id"]));
                }
                return;
            }
            var run = new RunState { RunId = Str(r["run_id"]), Mode = ApprovalModeWire(options), Supervisor = false, Token = token, Account = account };
            LearnIds(run, r);
            // The loop run id is claimed too, so it isn't picked up as a run of its own.
            KnowRun(Str(r["loop_run_id"]));
            // The run is registered before riding out, so RunFor finds it in SettleAsync and in
            // the finally block.
            _runs[conv] = run;
            _signOutHold.RunStarted();
            Log.Write("pick-up: run " + run.RunId + " was still working on the appliance after a restart of Visual Studio — following it again");
            PostTo(conv, new { type = "running", running = true });
            bool kept = false;
            try
            {
                RideNext next = await RideOutAsync(conv, run, epoch, new Trouble { Restart = false });
                kept = await SettleAsync(conv, run, epoch, next, 0);
            }
            catch (Exception ex)
            {
                PostTo(conv, new { type = "error", message = ex.Message });
            }
            finally
            {
                if (RunFor(conv) == run)
                {
                    PostTo(conv, new { type = "running", running = false });
                    // The run is ended only when it is not kept and nothing waits on the person:
                    // no pending approval, question or offer.
                    if (!kept && run.Pending == null && run.Question == null && run.Offer == null) EndRun(conv);
                }
                await RunStoppedWorkingAsync();
            }
        }

        /// <summary>
        /// What a listed run is paused on: "tools" when it waits for this machine's tools, "approval" or
        /// "answer" when it waits for the person, and null otherwise.
        /// </summary>
        internal static string PausedFor(JObject r)
        {
            string state = Str(r?["state"]);
            string awaiting = Str(r?["awaiting"]);
            if (state == "awaiting_client_tools") return "tools";
            // Only "approval" and "answer" are recognised for a paused run. For example, state
            // "paused" with awaiting "tools" gives null.
            if (state == "paused" && (awaiting == "approval" || awaiting == "answer")) return awaiting;
            return null;
        }

        /// <summary>
        /// Hand the person the card a paused run is waiting on, without resuming anything. The attach stream
        /// delivers the parked state as its final event; it is cut off after <see cref="PauseAttachMs"/>, and
        /// the run is ended here when the card it carries is not the one the listing named.
        /// </summary>
        private async Task OfferPauseBackAsync(string conv, JObject r, string awaiting, string token, string account, int epoch)
        {
            BrariBexOptionsPage options = await GetOptionsAsync();
            if (epoch != _accountEpoch || RunFor(conv) != null) return;
            if (!Claim(conv))
            {
                Log.Write("pick-up: paused run " + Str(r["run_id"]) + " is another Visual Studio's here — not offered twice");
                lock (_knownRuns)
                {
                    _knownRuns.Remove(Str(r["run_id"]));
                }
                return;
            }
            var run = new RunState { RunId = Str(r["run_id"]), Mode = ApprovalModeWire(options), Supervisor = false, Token = token, Account = account };
            LearnIds(run, r);
            KnowRun(Str(r["loop_run_id"]));
            _runs[conv] = run;
            // want is the card id that the listing names: approval_id for an approval, request_id
            // for a question.
            string want = Str(awaiting == "approval" ? r["approval_id"] : r["request_id"]);
            JObject final = null;
            try
            {
                // The attach ends when either the run is cancelled or PauseAttachMs passes. The
                // timeout's cancellation is caught below and logged, and a final that already
                // arrived is kept.
                using (var cut = CancellationTokenSource.CreateLinkedTokenSource(run.Cts.Token))
                {
                    cut.CancelAfter(PauseAttachMs);
                    _client.SetToken(token);
                    // The attach uses the loop run id when the listing has one, and the run id
                    // otherwise.
                    await _client.AttachRunAsync(Str(r["loop_run_id"]) ?? run.RunId, ev =>
                    {
                        // Only final events are kept, and a later final replaces an earlier one.
                        if (ev.Kind == "final") final = ev.Payload as JObject;
                        return Task.CompletedTask;
                    }, cut.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Write("pick-up: the card of paused run " + run.RunId + " was not handed back — " + ex.Message);
            }
            // If the conversation's run was replaced or ended during the attach, nothing more is
            // done here.
            if (RunFor(conv) != run) return;
            JToken card = awaiting == "approval" ? final?["pending_approval"] : final?["pending_question"];
            var cardObj = card as JObject;
            string got = cardObj != null ? Str(awaiting == "approval" ? cardObj["approval_id"] : cardObj["request_id"]) : null;
            // The run is ended when the listing named no card, the delivered card differs, a stop
            // was requested or the account changed. For example, a listed approval_id "a" with a
            // final carrying "b" ends it.
            if (string.IsNullOrEmpty(want) || got != want || run.StopRequested || epoch != _accountEpoch)
            {
                EndRun(conv);
                return;
            }
            Log.Write("pick-up: run " + run.RunId + " waited for the person's " + awaiting + " when Visual Studio restarted — offered back");
            if (awaiting == "approval")
            {
                run.Pending = card;
                PostTo(conv, new { type = "pending", approval = card });
            }
            else
            {
                run.Question = cardObj;
                PostTo(conv, new { type = "question", question = card });
            }
            // running is set false because the run now waits on the person, not the server.
            PostTo(conv, new { type = "running", running = false });
        }

        /// <summary>
        /// Stop a run that was waiting on this machine's tools when Visual Studio restarted — the tools are
        /// not run again — and tell its conversation it was interrupted.
        /// </summary>
        private async Task EndInterruptedAsync(string conv, JObject r, string token, string account, int epoch)
        {
            // There is no options await here, so the checks run at once.
            if (epoch != _accountEpoch || RunFor(conv) != null) return;
            if (!Claim(conv))
            {
                Log.Write("pick-up: paused run " + Str(r["run_id"]) + " is another Visual Studio's here — not stopped");
                lock (_knownRuns)
                {
                    _knownRuns.Remove(Str(r["run_id"]));
                }
                return;
            }
            try
            {
                Log.Write("pick-up: run " + Str(r["run_id"]) + " waited for this machine's tools when Visual Studio restarted — stopped, its tools not run again");
                _client.SetToken(token);
                // If the stop throws, the finally still releases the claim and the exception
                // leaves the method before the notice is posted.
                await _client.StopRunAsync(Str(r["run_id"])).ConfigureAwait(false);
            }
            finally
            {
                // The claim is released only when no run took the conversation over meanwhile.
                if (RunFor(conv) == null) LetGoOf(conv);
            }
            if (epoch != _accountEpoch || RunFor(conv) != null) return;
            // The conversation is recorded as interrupted under a lock, because pick-up handlers
            // run at the same time.
            lock (_interrupted)
            {
                _interrupted.Add(conv);
            }
            PostTo(conv, new { type = "interruptedByRestart" });
        }

        /// <summary>
        /// Download a server-rendered document into the open workspace, unless it is already there, and open
        /// it with the application associated with its file type.
        /// </summary>
        private async Task OpenDocumentAsync(string href, string label)
        {
            // Only the part from /api/artifacts/ onward is kept and joined to the client's
            // BaseUrl, so the bearer token goes to that server rather than to whatever host the
            // link named.
            int i = (href ?? string.Empty).IndexOf("/api/artifacts/", StringComparison.Ordinal);
            if (i < 0) { Post(new { type = "error", message = "That is not a document link." }); return; }
            string urlPath = href.Substring(i);
            WorkspaceInfo ws = await SafeWorkspaceAsync();
            string dir = !string.IsNullOrEmpty(ws?.Root) ? ws.Root : null;
            if (string.IsNullOrEmpty(dir))
            {
                Post(new { type = "error", message = "Open a solution or folder first — there is nowhere to save the document." });
                return;
            }
            string name = ArtifactFileName(urlPath, label);
            string dest = Path.Combine(dir, name);
            // An existing file of the same name is opened as is, without downloading it again.
            if (!File.Exists(dest))
            {
                byte[] blob;
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, _client.BaseUrl + urlPath))
                    {
                        string tok = TokenStore.Get();
                        if (!string.IsNullOrEmpty(tok)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tok);
                        using (var resp = await _docHttp.SendAsync(req).ConfigureAwait(false))
                        {
                            // A 401 or 403 suggests signing in again. Any other failed status is
                            // reported as an expired link.
                            if (!resp.IsSuccessStatusCode)
                            {
                                int code = (int)resp.StatusCode;
                                Post(new
                                {
                                    type = "error",
                                    message = (code == 401 || code == 403)
                                        ? "Not allowed to download " + name + ". Your session may have ended — sign in again."
                                        : name + " is not available — the download link has expired. Ask me to create it again.",
                                });
                                return;
                            }
                            blob = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception)
                {
                    // Exceptions from sending or reading are reported as the server being
                    // unreachable.
                    Post(new { type = "error", message = "Could not reach the server, so " + name + " could not be downloaded." });
                    return;
                }
                try
                {
                    // The bytes are written on the thread pool.
                    await Task.Run(() => File.WriteAllBytes(dest, blob)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Post(new { type = "error", message = "Could not save " + name + ": " + ex.Message });
                    return;
                }
            }
            try
            {
                // UseShellExecute makes the shell open the file with the application associated
                // with its type.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dest, UseShellExecute = true });
            }
            catch (Exception)
            {
                Post(new { type = "error", message = "Saved to " + dest + ", but no application was available to open it." });
            }
        }

        /// <summary>
        /// The name a downloaded document is saved under. A label or href basename that carries an extension
        /// wins, the label first; otherwise the basename, then the label, then "document".
        /// </summary>
        internal static string ArtifactFileName(string href, string label)
        {
            // Query and fragment are cut first, then the last path segment is taken. For example,
            // "/a/b/c.pdf?x#y" gives "c.pdf".
            string[] segments = (href ?? string.Empty).Split(new[] { '?', '#' })[0].Split('/');
            string basename = segments.Length > 0 ? segments[segments.Length - 1] : string.Empty;
            // A basename that cannot be unescaped is kept as written.
            try { basename = Uri.UnescapeDataString(basename); } catch (Exception) { /* keep as written */ }
            string fromLabel = CleanName(label);
            string fromBasename = CleanName(basename);
            // A label that already names a file wins over any extension the href carries.
            if (_hasExt.IsMatch(fromLabel)) return fromLabel;
            if (_hasExt.IsMatch(fromBasename)) return fromBasename;
            // Without any extension, a non-empty basename is preferred to the label.
            if (fromBasename.Length > 0) return fromBasename;
            if (fromLabel.Length > 0) return fromLabel;
            return "document";
        }

        /// <summary>
        /// A display name made safe as a single file name: only its last path segment is kept, unsafe
        /// characters and trailing dots go, and a long name keeps its last 120 characters. Empty when nothing
        /// usable remains.
        /// </summary>
        private static string CleanName(string raw)
        {
            string name = (raw ?? string.Empty).Trim();
            // Both slash kinds are treated as separators, so only the last segment survives. For
            // example, "dir\\notes.txt" becomes "notes.txt".
            int slash = name.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) name = name.Substring(slash + 1);
            name = _unsafeChars.Replace(name, string.Empty).Trim();
            if (name == "." || name == ".." || name.Length == 0) return string.Empty;
            // Trailing dots and spaces are trimmed after the "." and ".." check, so a name of only
            // dots, such as "...", is returned as empty.
            name = name.TrimEnd('.', ' ');
            const int StandardLimit = 120;
            // The tail is kept so that the extension survives. A 130-character name loses its
            // first 10 characters.
            return name.Length <= StandardLimit ? name : name.Substring(name.Length - StandardLimit);
        }

        /// <summary>
        /// Run a model round while watching for the server's model_wait; the watch ends with the round.
        /// </summary>
        private async Task<JObject> WhileModelWaitAsync(string conv, RunState run, int epoch, Func<Task<JObject>> round)
        {
            // The watch may be null. Ending it in finally closes it when the round throws too.
            var watch = WatchModelWait(conv, run, epoch);
            try
            {
                return await round().ConfigureAwait(false);
            }
            finally
            {
                watch?.End();
            }
        }
    }
}

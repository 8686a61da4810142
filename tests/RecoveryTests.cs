using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrariBex.VisualStudio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariBex.Tests
{
    // Approvals and questions, riding out an outage, the waiting line and round preview, then the rules riding out
    // rests on.
    public class RecoveryTests
    {
        // Approve an action and deny another, with "always"; answer a question by choice and by free text;
        // an answer the appliance refuses with 400 puts the question back with its message.
        [Fact]
        public void Approvals_and_questions_go_to_the_appliance_and_their_answers_come_back()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                chat.Send(new { type = "send", text = "approve deploy now" });
                // The approval card's approval_id is sent back unchanged, and the decision is
                // keyed by action id: a1 true is approved and a2 false is denied.
                var card = (JObject)chat.WaitFor("pending")["approval"];
                // "always" carries tool names rather than action ids, and the answer lists them as
                // always allowed here.
                chat.Send(new { type = "approve", approvalId = (string)card["approval_id"], approvals = new { a1 = true, a2 = false }, always = new[] { "run_shell" } });
                Assert.Equal("a1 (run_shell `deploy now`) approved; a2 (write_file notes.txt) denied. Always allowed here: run_shell.", Final(chat));

                chat.Send(new { type = "send", text = "ask Which colour? | Red | Blue" });
                var q = (JObject)chat.WaitFor("question")["question"];
                // "Green" is not one of the offered options (Red, Blue), so the appliance refuses
                // the answer with 400.
                chat.Send(new { type = "answer", requestId = (string)q["request_id"], questionId = (string)q["question_id"], choice = new[] { "Green" } });
                var back = chat.WaitFor("question");
                Assert.Equal(ChatController.BadAnswerText, (string)back["message"]);
                // The question posted back is the same request, so the same request_id and
                // question_id can answer it again.
                Assert.Equal((string)q["request_id"], (string)back["question"]["request_id"]);
                chat.Send(new { type = "answer", requestId = (string)q["request_id"], questionId = (string)q["question_id"], choice = new[] { "Red" } });
                Assert.Equal("You chose Red.", Final(chat));

                chat.Send(new { type = "send", text = "ask Which colour? | Red | Blue" });
                q = (JObject)chat.WaitFor("question")["question"];
                // Free text goes as "other" instead of "choice"; the answer shows it without its
                // outer spaces, as 2 words.
                chat.Send(new { type = "answer", requestId = (string)q["request_id"], questionId = (string)q["question_id"], other = " Teal, please " });
                Assert.Equal("You wrote: Teal, please (2 words).", Final(chat));
            }
        }

        // A cut stream is followed again without repeating what was shown; a 503 brings the serverWait banner
        // and, 3 minutes on, taskGone; a run parked for model_unavailable is offered and resumed; on "ready" after
        // a restart a run still working is followed again and one waiting on the person is offered back.
        [Fact]
        public async Task A_run_is_ridden_through_cuts_outages_parks_and_restarts()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                // Counting first lets the checks below look only at what this run posted.
                int from = chat.Posted.Count;
                chat.Send(new { type = "send", text = "slow 6 !cut=4" });
                // The cut stream has to be followed again before the final arrives, so this waits
                // longer than the default 30 s.
                Assert.Equal("Did 6 steps. No follow-ups arrived.", Final(chat, 60000));
                chat.WaitIdle();
                var shown = chat.Posted.Skip(from).ToList();
                // Each step appears exactly once: following the stream again must neither replay a
                // step already shown nor drop one.
                for (int i = 1; i <= 6; i++) Assert.Single(shown, m => m.ToString().Contains("Step " + i + " of 6."));
                Assert.Single(shown, m => (string)m["kind"] == "final");

                chat.Send(new { type = "send", text = "down 6" });
                Final(chat);
                chat.Send(new { type = "send", text = "hello" });
                // Only the serverWait message that turns the banner on is waited for.
                Assert.Equal(ChatController.ServerWaitText, (string)chat.WaitFor("serverWait", m => (bool)m["on"])["text"]);
                var clock = Recovery.Clock;
                // The clock is moved to 3 minutes and 1 second ahead, just past the limit, so
                // taskGone comes without waiting in real time.
                Recovery.Clock = () => DateTime.UtcNow.AddMinutes(3).AddSeconds(1);
                try { Assert.Equal(ChatController.TaskGoneText, (string)chat.WaitFor("taskGone")["message"]); }
                finally { Recovery.Clock = clock; }
                // Once the task is given up, the last serverWait posted has to take the banner
                // down.
                Assert.False((bool)chat.Posted.Last(m => (string)m["type"] == "serverWait")["on"]);
                chat.WaitIdle();
                // Polls /health up to 40 times, 500 ms apart (20 s at most), so the next run does
                // not start inside the outage.
                for (int i = 0; i < 40; i++) try { Backend.Shared.Get("/health"); break; } catch { Thread.Sleep(500); }

                chat.Send(new { type = "send", text = "park" });
                // A run parked for model_unavailable is offered back rather than resumed on its
                // own.
                var offer = chat.WaitFor("resumeOffer");
                chat.Send(new { type = "resumeRun", runId = (string)offer["runId"] });
                Assert.StartsWith("Resumed after ", Final(chat));
                chat.WaitIdle();

                // Another Visual Studio started these runs in this conversation and went away.
                var gone = new BackendClient(Backend.Shared.Url, TokenStore.Get());
                // Item2 holds the listing's JSON, and the last listed run gives the conversation
                // the panel is showing.
                var conv = (string)(await gone.ListRunsAsync(CancellationToken.None)).Item2["runs"].Last()["conversation_id"];
                using (var left = new CancellationTokenSource())
                    await gone.StreamLoopAsync(new LoopRequest { Message = "slow 3", Context = new LoopContext { ConversationId = conv } },
                        ev => { left.Cancel(); return Task.CompletedTask; }, left.Token);
                // "ready" here plays a restart: the panel has to find the working run and follow
                // it to its final answer.
                chat.Ready();
                Assert.Equal("Did 3 steps. No follow-ups arrived.", Final(chat));
                chat.WaitIdle();
                string approvalId = null;
                await gone.StreamLoopAsync(new LoopRequest { Message = "approve restart", Context = new LoopContext { ConversationId = conv } },
                    ev => { approvalId = approvalId ?? (string)(ev.Payload as JObject)?["approval_id"]; return Task.CompletedTask; }, CancellationToken.None);
                chat.Ready();
                // The run waiting on the person is offered back with the same approval id.
                Assert.Equal(approvalId, (string)chat.WaitFor("pending")["approval"]["approval_id"]);
            }
        }

        // While a continuation is held, the waiting line comes and goes (model_busy) and the run's tokens are
        // previewed until the round answers (previewEnd).
        [Fact]
        public void A_held_round_shows_the_waiting_line_and_a_preview()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                int from = chat.Posted.Count;
                // Auto approval lets the ls round run without a dialog.
                chat.Send(new { type = "send", text = "ls . !busy=7", approvalMode = "auto" });
                Assert.StartsWith(". holds 0 entries", Final(chat, 60000));
                var said = chat.Posted.Skip(from).ToList();
                // Indexes of the last matching message, so the checks compare the order in which
                // things were posted.
                int Last(Func<JObject, bool> f) => said.FindLastIndex(m => f(m));
                bool Busy(JObject m, bool on) => (string)m["kind"] == "model_busy" && (bool)m["payload"]["waiting"] == on;
                int token = Last(m => (string)m["kind"] == "token");
                Assert.True(token >= 0, "no token was previewed");
                Assert.True(Last(m => (string)m["type"] == "previewEnd") > token, "the preview was not taken down");
                // The waiting line must have been shown at least once and taken down after the
                // last time it was shown.
                Assert.True(Last(m => Busy(m, false)) > Last(m => Busy(m, true)) && Last(m => Busy(m, true)) >= 0, "the waiting line did not come and go");
            }
        }

        private static string Final(Chat chat, int ms = 30000)
        {
            var p = chat.WaitFor("event", m => (string)m["kind"] == "final", ms)["payload"];
            // "answer" is read first, and "text" only when the payload has no answer.
            return (string)(p["answer"] ?? p["text"]);
        }

        // ---- rules ----

        [Theory]
        [InlineData(null, "", "wait")]
        [InlineData("{\"runs\":[{\"run_id\":\"r9\",\"done\":false}]}", "", "wait")]
        [InlineData("{\"runs\":[{\"run_id\":\"r1\",\"loop_run_id\":\"L1\",\"done\":false,\"state\":null}]}", "", "attach L1")]
        [InlineData("[{\"loop_run_id\":\"r2\",\"done\":false,\"state\":\"live\"}]", "", "attach r2")]
        [InlineData("[{\"run_id\":\"r1\",\"loop_run_id\":\"L1\",\"done\":false,\"state\":\"awaiting_client_tools\",\"request_id\":\"q1\"}]", "round", "repost r1 q1")]
        [InlineData("[{\"run_id\":\"r1\",\"loop_run_id\":\"L1\",\"done\":false,\"state\":\"awaiting_client_tools\",\"request_id\":\"q1\"}]", "", "attach L1 pause=q1")]
        [InlineData("[{\"run_id\":\"r1\",\"done\":false,\"state\":\"awaiting_client_tools\",\"request_id\":\"q1\"}]", "round reposted=q1 asked=q1", "wait")]
        [InlineData("[{\"run_id\":\"r1\",\"done\":false,\"state\":\"paused\",\"awaiting\":\"approval\",\"approval_id\":\"a1\"}]", "", "attach r1 pause=a1")]
        [InlineData("[{\"run_id\":\"r1\",\"done\":false,\"state\":\"paused\",\"awaiting\":\"answer\"}]", "", "attach r1 pause=r1/answer")]
        [InlineData("[{\"run_id\":\"r1\",\"done\":false,\"state\":\"paused\",\"awaiting\":\"approval\",\"approval_id\":\"a1\"}]", "asked=a1", "wait")]
        [InlineData("[{\"run_id\":\"r1\",\"loop_run_id\":\"L1\",\"done\":false,\"state\":\"parked\",\"reason\":\"model_unavailable\"}]", "", "offer r1")]
        [InlineData("[{\"run_id\":\"r1\",\"loop_run_id\":\"L1\",\"done\":false,\"state\":\"parked\",\"reason\":\"paused_timeout\"}]", "", "resume r1")]
        [InlineData("[{\"run_id\":\"r1\",\"loop_run_id\":\"L1\",\"done\":true,\"state\":\"done\"}]", "", "attach L1")]
        [InlineData("[{\"run_id\":\"r1\",\"done\":true,\"state\":\"done\"}]", "final", "wait")]
        [InlineData("[{\"run_id\":\"r1\",\"done\":false,\"state\":\"parked\"},{\"run_id\":\"r2\",\"done\":false,\"state\":\"live\"}]", "", "attach r2")]
        public void Decide_takes_the_first_rule_a_listed_row_meets(string list, string flags, string expected)
        {
            // ids[0] is the run's own id, which can still be null; r2 is an id learnt later.
            var ids = new List<string> { null, "r1", "r2" };
            // Substring(6) and Substring(9) drop the "asked=" and "reposted=" prefixes, leaving
            // the ids.
            var asked = flags.Split(' ').Where(f => f.StartsWith("asked=")).Select(f => f.Substring(6)).ToList();
            var reposted = flags.Split(' ').Where(f => f.StartsWith("reposted=")).Select(f => f.Substring(9)).ToList();
            // The rows show the rules: rows whose ids are not in ids are passed over; loop_run_id
            // is used over run_id; a parked row without a reason meets no rule, so the next row
            // decides.
            var d = Recovery.Decide(list == null ? null : JToken.Parse(list), ids, flags.Contains("final"),
                flags.Contains("round"), asked, reposted);
            // Nulls are left out of the joined string, e.g. Kind "attach", RunId "L1", Pause "q1"
            // give "attach L1 pause=q1".
            Assert.Equal(expected, string.Join(" ", new[] { d.Kind, d.RunId, d.RequestId, d.Pause == null ? null : "pause=" + d.Pause }
                .Where(s => s != null)));
            Assert.Equal(3, ids.Count); // inputs untouched: the caller records the pause itself
            // The asked list is not changed either: it has one entry when the flags name one, else
            // none.
            Assert.Equal(flags.Contains("asked=") ? 1 : 0, asked.Count);
        }

        /// <summary>
        /// Rows: the parked reply's Retry-After "3" seconds becomes 3000 ms, and both run ids are
        /// kept; a parked object inside a 200 reply also parks, with no delay; a non-JSON 404 gets
        /// a generic message in place of the detail.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"answer\":\"2024-01-02T03:04:05Z\"}", null, "ok 2024-01-02T03:04:05Z")]
        [InlineData(200, "", null, "ok ")]
        [InlineData(400, "{\"detail\":\"choice 'C' is not an option\"}", null, "HttpStatusException 400 choice 'C' is not an option")]
        [InlineData(404, "not json", null, "HttpStatusException 404 answer failed: HTTP 404")]
        [InlineData(401, "{}", null, "UnauthorizedAccessException answer: HTTP 401")]
        [InlineData(409, "{\"parked\":true,\"reason\":\"paused_timeout\",\"run_id\":\"r1\",\"loop_run_id\":\"L1\"}", "3", "ParkedException paused_timeout r1,L1 3000")]
        [InlineData(200, "{\"parked\":{\"reason\":\"model_unavailable\",\"run_id\":\"r1\"}}", null, "ParkedException model_unavailable r1 ")]
        [InlineData(503, "{}", "0", "ok  waited:True,False")]
        public async Task A_continuation_reply_becomes_a_result_or_the_failure_its_status_names(int status, string body, string retryAfter, string expected)
        {
            // A 503 is ridden out inside the call; the retry after it is answered 200.
            var replies = new List<Tuple<int, string, string>> { Tuple.Create(status, body, retryAfter) };
            // The 503 is waited out inside AnswerAsync, so a second reply has to be queued for its
            // retry.
            if (status == 503) replies.Add(Tuple.Create(200, "{}", (string)null));
            // Records each call of the waiting callback: true when the wait starts, false when it
            // ends.
            var waited = new List<bool>();
            string got;
            using (var server = new Replies(replies))
            using (var client = new BackendClient(server.Url, "t"))
            {
                try
                {
                    var r = await client.AnswerAsync(new JObject { ["request_id"] = "q1", ["choice"] = new JArray("A") }, "ask",
                        null, CancellationToken.None, on => waited.Add(on));
                    got = "ok " + (string)r["answer"];
                }
                catch (ParkedException p) { got = "ParkedException " + p.Reason + " " + string.Join(",", p.RunIds) + " " + p.RetryAfterMs; }
                catch (HttpStatusException h) { got = "HttpStatusException " + h.Status + " " + h.Message; }
                catch (UnauthorizedAccessException u) { got = "UnauthorizedAccessException " + u.Message; }
            }
            // The waited suffix is added only when the callback was called, which only the 503 row
            // does.
            Assert.Equal(expected, got + (waited.Count > 0 ? " waited:" + string.Join(",", waited) : ""));
        }

        /// <summary>
        /// The token is handed over only when the last working run stops; an empty token is never
        /// held.
        /// </summary>
        [Fact]
        public void A_sign_out_is_held_while_runs_work_and_handed_over_when_the_last_stops()
        {
            var hold = new ChatController.SignOutHold();
            Assert.False(hold.Hold("t0"));                       // nothing working: sign out now
            hold.RunStarted(); hold.RunStarted();
            // An empty token is refused even while runs are working.
            Assert.False(hold.Hold(""));
            Assert.True(hold.Hold("t1"));
            Assert.True(hold.Hold("t2"));                        // the latest wins
            Assert.True(hold.Held);
            // One of the two runs is still working, so nothing is handed over yet.
            Assert.False(hold.RunStopped(out var held));
            Assert.Null(held);
            Assert.Equal(1, hold.Working);
            Assert.True(hold.RunStopped(out held));
            Assert.Equal("t2", held);
            Assert.False(hold.Held);
            Assert.False(hold.RunStopped(out held));             // never below zero
            Assert.Equal(0, hold.Working);
        }

        /// <summary>
        /// A 2 s delay gives 2000 ms, and a date 60 s ahead gives up to 60000; a past date gives 0,
        /// never a negative value; no header or no response gives null.
        /// </summary>
        [Theory]
        [InlineData("delta", 2000)]
        [InlineData("date+60", 60000)]
        [InlineData("date-60", 0)]
        [InlineData("none", -1)]
        [InlineData("noresponse", -1)]
        public void Retry_after_is_read_in_ms_from_a_delay_or_a_date(string header, int expected)
        {
            var resp = header == "noresponse" ? null : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            if (header == "delta") resp.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(2));
            if (header.StartsWith("date"))
                resp.Headers.RetryAfter = new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddSeconds(int.Parse(header.Substring(4))));
            // -1 stands for the null result.
            var ms = Recovery.RetryAfterMs(resp) ?? -1;
            Assert.InRange(ms, expected - 2000, expected); // an HTTP date has whole seconds
        }

        [Theory]
        [InlineData("connect", true, true)]
        [InlineData("refused", true, true)]
        [InlineData("receive", false, true)]
        [InlineData("reset", false, true)]
        [InlineData("silence", false, true)]
        [InlineData("status", false, false)]
        [InlineData("canceled", false, false)]
        [InlineData("stilldown", false, false)]
        public void Only_a_request_that_never_left_is_sent_again_and_only_a_broken_connection_is_ridden_out(string failure, bool unsent, bool transport)
        {
            Exception e = failure == "connect" ? new HttpRequestException("x", new WebException("x", WebExceptionStatus.ConnectFailure))
                : failure == "refused" ? new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))
                : failure == "receive" ? new HttpRequestException("x", new WebException("x", new SocketException((int)SocketError.ConnectionRefused), WebExceptionStatus.ReceiveFailure, null))
                : failure == "reset" ? new HttpRequestException("x", new SocketException((int)SocketError.ConnectionReset))
                : failure == "silence" ? new IOException("the appliance sent nothing")
                : failure == "status" ? new HttpStatusException("x", 404)
                : failure == "canceled" ? new OperationCanceledException()
                : (Exception)new StillDownException("x", DateTime.UtcNow, 503);
            Assert.Equal(unsent, Recovery.IsUnsent(e));
            Assert.Equal(transport, Recovery.IsTransport(e));
        }

        /// A plain HTTP listener on a free loopback port that gives the queued replies in order.
        private sealed class Replies : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public Replies(IEnumerable<Tuple<int, string, string>> replies)
            {
                // Binding to port 0 finds a free port; it is released at once so HttpListener can
                // take it by prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // HttpListener prefixes have to end with "/".
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                var queue = new Queue<Tuple<int, string, string>>(replies);
                Task.Run(async () =>
                {
                    // Answers one request for each queued reply, in order; any request after the
                    // queue runs out gets no answer.
                    while (queue.Count > 0)
                    {
                        var ctx = await _listener.GetContextAsync();
                        var r = queue.Dequeue();
                        ctx.Response.StatusCode = r.Item1;
                        // Retry-After is sent only when given, as seconds in text.
                        if (r.Item3 != null) ctx.Response.AddHeader("Retry-After", r.Item3);
                        var bytes = Encoding.UTF8.GetBytes(r.Item2);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });
            }

            public string Url { get; }

            public void Dispose() { try { _listener.Close(); } catch { } }
        }
    }
}

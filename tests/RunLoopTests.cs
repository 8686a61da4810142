using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrariBex.VisualStudio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariBex.Tests
{
    // Sending, the machine tools, stop, follow-ups and the claims ledger, and the rules the run loop and the machine
    // tools rest on.
    public class RunLoopTests
    {
        // ---------------- jobs ----------------

        private static JObject Final(Chat chat) => (JObject)chat.WaitFor("event", m => (string)m["kind"] == "final", 30000)["payload"];

        private static string Answer(Chat chat) => (string)Final(chat)["text"];

        // Signed out says so; an empty send does nothing; the message goes out with the workspace root,
        // active file and selection, an @reference, a document, an image, the project rules and the recent
        // conversation, the answer comes back, and both are kept in the conversation's history.
        [Fact]
        public void SendGetsAnswer()
        {
            var sol = Fixture.NewFolder();
            File.WriteAllText(Path.Combine(sol, "AGENTS.md"), "Answer in plain words.");
            var active = Path.Combine(sol, "main.cs");
            File.WriteAllText(active, "class A { }");
            using (var tap = new Tap(Backend.Shared.Url))
            {
                using (var chat = new Chat(tap.Url, sol, active, "class A"))
                {
                    chat.Send(new { type = "send", text = "hello" });
                    Assert.Contains("Not signed in", (string)chat.WaitFor("error")["message"]);
                    chat.SignIn();
                    chat.Ready();
                    chat.WaitIdle();
                    int before = chat.Posted.Count;
                    chat.Send(new { type = "send", text = "  \n " });
                    chat.WaitIdle();
                    Assert.DoesNotContain(chat.Posted.Skip(before), m => new[] { "running", "error", "event" }.Contains((string)m["type"]));

                    // A turn the server did not answer leaves the history unconfirmed, so the next send carries it.
                    chat.Send(new { type = "send", text = "fail" });
                    chat.WaitFor("endedUnexpectedly");
                    chat.WaitIdle();
                    chat.Send(new { type = "send", text = "look at @src/b.cs please",
                        images = new[] { "data:image/png;base64," + Convert.ToBase64String(new byte[5]) },
                        docs = new object[] { new { name = "n.md", text = "notes" } } });
                    Assert.StartsWith("You wrote 4 words and 24 characters; 1 image(s) of 5 bytes; 1 document(s): n.md (5 chars); 1 referenced file(s); "
                        + "1 lines of recent conversation. The server holds 1 earlier turns of this conversation, the last you wrote being \"fail\"", Answer(chat));
                    chat.WaitIdle();
                    var sent = tap.Sent;
                    foreach (var part in new[] { "Project workspace root: " + sol, "Active file: " + active, "Selection:\\nclass A",
                        "[referenced files — read each with read_file before answering: " + Path.Combine(sol, "src", "b.cs") + "]",
                        "\"project_rules\":\"Answer in plain words.\"", "\"cwd\":\"" + sol + "\"" })
                        Assert.Contains(part, sent);
                }
                using (var again = new Chat(tap.Url, sol, reset: false))
                {
                    again.Ready();
                    var turns = again.WaitFor("restore")["turns"].Select(t => (string)t["text"]).ToList();
                    Assert.Equal(3, turns.Count);
                    Assert.Equal(new[] { "fail", "look at @src/b.cs please" }, turns.Take(2));
                    Assert.StartsWith("You wrote 4 words", turns[2]);
                }
            }
        }

        // Read, ls, write and run rounds run here and their results go back; in ask mode a write opens the
        // diff and asks, and Cancel declines it; a call whose token does not verify is refused and not run; an
        // unsigned box's calls run only with "Allow unsigned (dev)".
        [Fact]
        public void ToolRoundsRunHere()
        {
            var sol = Fixture.NewFolder();
            File.WriteAllText(Path.Combine(sol, "a.txt"), "one\ntwo\nthree\n");
            Directory.CreateDirectory(Path.Combine(sol, "sub"));
            using (var chat = new Chat(solution: sol))
            {
                chat.SignIn();
                chat.Send(new { type = "send", text = "read a.txt" });
                Assert.StartsWith("a.txt has 3 lines, 3 words and 14 bytes; its first line is \"one\"", Answer(chat));
                chat.Send(new { type = "send", text = "ls" });
                Assert.Equal(". holds 2 entries: a.txt, sub" + Path.DirectorySeparatorChar + ".", Answer(chat));

                var err = Console.Error;
                var diff = new StringWriter();
                Console.SetError(TextWriter.Synchronized(diff));
                try
                {
                    // A date-shaped argument reaches the tool, and its token's args_hash, unchanged.
                    chat.Send(new { type = "send", text = "write new.txt :: 2024-01-02T03:04:05Z" });
                    Assert.Contains("Create new.txt?", Chat.Answer());
                }
                finally { Console.SetError(err); }
                Assert.Contains("compare: new.txt (proposed)", diff.ToString());
                Assert.Contains("2024-01-02T03:04:05Z", diff.ToString());
                Assert.StartsWith("Wrote 20 bytes to new.txt", Answer(chat));
                Assert.Equal("2024-01-02T03:04:05Z", File.ReadAllText(Path.Combine(sol, "new.txt")));

                chat.Send(new { type = "send", text = "write a.txt :: gone" });
                Assert.Contains("Apply changes to a.txt?", Chat.Cancel());
                Assert.Equal("Could not write a.txt: The person declined to run write_file on this machine.", Answer(chat));
                Assert.Equal("one\ntwo\nthree\n", File.ReadAllText(Path.Combine(sol, "a.txt")));

                chat.Send(new { type = "send", text = "run echo hi > ran.txt; echo done" });
                Assert.Contains("Run run_shell on your machine?", Chat.Answer());
                Assert.Equal("`echo hi > ran.txt; echo done` gave 2 output lines; the last reads \"done\".", Answer(chat));
                Assert.True(File.Exists(Path.Combine(sol, "ran.txt")));

                chat.Send(new { type = "send", text = "write t.txt :: x !tamper" });
                Assert.Contains("bad_signature", (string)chat.WaitFor("notice")["text"]);
                Assert.Equal("Could not write t.txt: Refused on this machine: its capability token did not verify (bad_signature).", Answer(chat));
                Assert.False(File.Exists(Path.Combine(sol, "t.txt")));
            }
            using (var tap = new Tap(Backend.Shared.Url) { Unsigned = true })
            using (var chat = new Chat(tap.Url, sol, options: o => o.DefaultApprovalMode = BrariBexApprovalMode.Auto))
            {
                chat.SignIn();
                chat.Send(new { type = "send", text = "read a.txt" });
                Assert.EndsWith("(unsigned_box).", Answer(chat));
                Chat.OnMain(() => { var page = chat.Package.GetOptions(); page.AllowUnsignedDev = true; page.SaveSettingsToStorage(); });
                chat.WaitIdle();
                chat.Send(new { type = "send", text = "read a.txt" });
                Assert.StartsWith("a.txt has 3 lines", Answer(chat));
            }
            // A pinned key id refuses an unsigned box, "Allow unsigned (dev)" or not.
            using (var tap = new Tap(Backend.Shared.Url) { Unsigned = true })
            using (var chat = new Chat(tap.Url, sol, options: o => { o.AllowUnsignedDev = true; o.PinnedKeyId = "k1"; }))
            {
                chat.SignIn();
                chat.Send(new { type = "send", text = "read a.txt" });
                Assert.EndsWith("(no_box_key).", Answer(chat));
            }
        }

        // Stop ends a run: the panel gets stopAnswered and "(stopped)", and the run's steps say stopped.
        [Fact]
        public void StopRun()
        {
            // Its own appliance: a request the stop leaves hanging ends with it, not in a later test.
            using (var box = new Backend())
            using (var chat = new Chat(box.Url))
            {
                chat.SignIn();
                chat.Send(new { type = "send", text = "slow 20" });
                var runId = (string)chat.WaitFor("event", m => (string)m["kind"] == "run_id")["payload"]["run_id"];
                chat.WaitFor("event", m => (string)m["kind"] == "think");
                chat.Send(new { type = "stop" });
                chat.WaitFor("stopAnswered");
                chat.WaitIdle();
                Assert.Contains(chat.Posted, m => (string)m["type"] == "event" && m["payload"].ToString() == "(stopped)");
                chat.Send(new { type = "runSteps", runIds = new[] { runId } });
                Assert.Equal("stopped", (string)chat.WaitFor("runSteps")["items"][0]["stop_reason"]);
            }
        }

        // A follow-up sent while a run works reaches it and is recorded once; a queued one is withdrawn;
        // the run's steps are read.
        [Fact]
        public void FollowUpWithdrawAndSteps()
        {
            using (var chat = new Chat())
            {
                chat.SignIn();
                chat.Send(new { type = "send", text = "slow 4" });
                var runId = (string)chat.WaitFor("event", m => (string)m["kind"] == "run_id")["payload"]["run_id"];
                chat.WaitFor("event", m => (string)m["kind"] == "think");
                chat.Send(new { type = "inject", text = "also this" });
                Assert.True((bool)chat.WaitFor("injected")["ok"]);
                chat.Send(new { type = "inject", text = "never mind" });
                var queued = (string)chat.WaitFor("injected")["id"];
                chat.Send(new { type = "withdraw", id = queued });
                Assert.True((bool)chat.WaitFor("withdrawn")["ok"]);
                Assert.Equal("Did 4 steps. Follow-ups received: 1. \"also this\" (2 words).", Answer(chat));
                chat.WaitIdle();
                chat.Send(new { type = "runSteps", runIds = new[] { runId } });
                var steps = chat.WaitFor("runSteps")["items"][0];
                Assert.Equal(("completed", 4), ((string)steps["stop_reason"], steps["steps"].Count()));
                chat.Ready();
                var turns = chat.WaitFor("restore")["turns"].Select(t => (string)t["text"]).ToList();
                Assert.Single(turns, "also this");
                Assert.DoesNotContain("never mind", turns);
            }
        }

        // At a tool checkpoint the panel gets every tool step the loop's messages claim, the conversation's
        // earlier runs included, each tagged with what this machine's journal shows: the write that ran here done,
        // the read not yet run none. The round itself is shown as it arrives on the stream.
        [Fact]
        public void LedgerAtCheckpoint()
        {
            var sol = Fixture.NewFolder();
            File.WriteAllText(Path.Combine(sol, "a.txt"), "x\n");
            using (var chat = new Chat(solution: sol))
            {
                chat.SignIn();
                chat.Send(new { type = "send", text = "write w.txt :: hello" });
                Assert.Contains("Create w.txt?", Chat.Answer());
                Assert.StartsWith("Wrote 5 bytes to w.txt", Answer(chat));
                chat.WaitIdle();
                chat.Send(new { type = "send", text = "read a.txt" });
                var items = chat.WaitFor("ledger")["items"].Select(i => ((string)i["tool"], (string)i["source"], (string)i["summary"])).ToList();
                Assert.Equal(new[] { ("write_file", "done", "Wrote 5 characters to " + Path.Combine(sol, "w.txt")), ("read_file", "none", null) }, items);
                Assert.Equal("read_file", (string)chat.WaitFor("event", m => (string)m["kind"] == "client_tools")["payload"]["calls"][0]["name"]);
                Answer(chat);
            }
        }

        // ---------------- rules ----------------

        // The capability check: enforcement, box key, unsigned box with and without "Allow unsigned (dev)", missing token,
        // and a token that does not verify.
        [Theory]
        [InlineData(false, false, "none", "", null)]
        [InlineData(true, false, "none", "cap", "no_box_key")]
        [InlineData(true, false, "unsigned", "cap", "unsigned_box")]
        [InlineData(true, true, "unsigned", "", null)]
        [InlineData(true, false, "signing", "", "missing_token")]
        [InlineData(true, false, "signing", "sigless", "missing_token")]
        [InlineData(true, false, "signing", "cap", "bad_signature")]
        public void CapabilityCheck(bool enforce, bool allowUnsigned, string box, string token, string refused)
        {
            var opts = new BrariBexOptionsPage { EnforceCapabilityTokens = enforce, AllowUnsignedDev = allowUnsigned };
            var key = box == "none" ? null : new BoxKey { Signing = box == "signing", KeyId = "k1", PublicPem = "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----" };
            var args = new JObject { ["path"] = "a.txt" };
            var call = new JObject { ["id"] = "c1", ["name"] = "read_file", ["arguments"] = args };
            if (token != "") call["cap"] = new JObject { ["v"] = 1, ["typ"] = "braribex.cap", ["key_id"] = "k1", ["tool"] = "read_file" };
            if (token == "cap") call["cap_sig"] = Convert.ToBase64String(new byte[256]);
            Assert.Equal(refused, ChatController.CapRefusal(opts, key, call, "read_file", args, "r1", "c1", new HashSet<string>()));
        }

        // A response's own announcements are posted, less those already said, followups at their step.
        [Fact]
        public void AnnouncementsLeaveOutWhatWasSaid()
        {
            var resp = JObject.Parse(@"{""trace"":[{""thought"":""t0""},{""thought"":""t1""}],""announcements"":[
                {""kind"":""followup"",""payload"":{""step"":1,""text"":""old""}},{""kind"":""followup"",""payload"":{""step"":1,""text"":""new""}}]}");
            var said = Announcements.From(resp).Take(1).ToList();
            var shown = Announcements.InTrace(resp, 0, said).Select(a => a.Payload is JObject p ? (string)p["thought"] ?? (string)p["text"] : null);
            Assert.Equal(new[] { "t0", "new", "t1" }, shown);
        }

        // One path rule for the dialogs and the executor: both separators, absolute kept, relative under the root,
        // relative without a root unchanged (and refused by the executor).
        [Fact]
        public void PathRule()
        {
            var root = Fixture.NewFolder();
            var sub = Path.Combine(root, "a", "b.txt");
            Assert.Equal(sub, LocalToolExecutor.ResolvePath(root, "a/b.txt"));
            Assert.Equal(sub, LocalToolExecutor.ResolvePath(root, "a\\b.txt"));
            Assert.Equal(sub, LocalToolExecutor.ResolvePath("/elsewhere", sub));
            Assert.Equal("a/b.txt", LocalToolExecutor.ResolvePath(null, "a/b.txt"));
            var r = new LocalToolExecutor(null).ExecuteAsync("read_file", new JObject { ["path"] = "a/b.txt" }, CancellationToken.None).Result;
            Assert.False(r.Success);
            Assert.Contains("no workspace is open", r.Observation);
        }

        // Each tool's failure comes back as an unsuccessful result, and a failed patch writes nothing.
        [Theory]
        [InlineData("read_file", "{\"path\":\"missing.txt\"}", "read_file failed")]
        [InlineData("read_file", "{\"path\":\"bin.dat\"}", "binary")]
        [InlineData("write_file", "{\"path\":\"w.txt\"}", "content is required")]
        [InlineData("list_dir", "{\"path\":\"nope\"}", "no such folder")]
        [InlineData("apply_patch", "{\"path\":\"p.txt\",\"patch\":\"@@ -1,1 +1,1 @@\\n-zzz\\n+yyy\\n\"}", "does not apply")]
        [InlineData("apply_patch", "{\"path\":\"p.txt\",\"patch\":\"no hunks\"}", "holds no hunks")]
        [InlineData("run_shell", "{\"command\":\"echo out; exit 3\"}", "exit code 3\nout")]
        [InlineData("run_tests", "{}", "no test command found")]
        [InlineData("git_commit", "{\"message\":\"m\"}", "exit code")]
        [InlineData("format_disk", "{}", "unknown tool format_disk")]
        public void ToolFailures(string tool, string args, string said)
        {
            var root = Fixture.NewFolder();
            File.WriteAllBytes(Path.Combine(root, "bin.dat"), new byte[] { 1, 0, 2 });
            File.WriteAllText(Path.Combine(root, "p.txt"), "one\ntwo\n");
            var r = new LocalToolExecutor(root).ExecuteAsync(tool, JObject.Parse(args), CancellationToken.None).Result;
            Assert.False(r.Success);
            Assert.Contains(said, r.Observation);
            Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(root, "p.txt")));
        }

        // A patch that applies changes only its hunks' lines.
        [Fact]
        public void PatchApplies()
        {
            var root = Fixture.NewFolder();
            File.WriteAllText(Path.Combine(root, "p.txt"), "one\ntwo\nthree\n");
            var r = new LocalToolExecutor(root).ExecuteAsync("apply_patch", new JObject { ["path"] = "p.txt",
                ["patch"] = "--- a/p.txt\n+++ b/p.txt\n@@ -1,3 +1,3 @@\n one\n-two\n+TWO\n three\n" }, CancellationToken.None).Result;
            Assert.True(r.Success, r.Observation);
            Assert.Equal("one\nTWO\nthree\n", File.ReadAllText(Path.Combine(root, "p.txt")));
        }

        // Find: the latest done line, else the latest intent line, else no record; a journal without a path is inert.
        [Fact]
        public void JournalFindOrder()
        {
            long now = 0;
            var j = new ChatController.CallJournal(Path.Combine(Fixture.NewFolder(), "call-journal.jsonl"), () => ++now);
            j.Intent("cv", "run", "r1", "c1", "write_file", new JObject { ["path"] = "a.txt", ["content"] = "secret text" });
            Assert.Equal(JournalSource.Intent, j.Find("c1", out var e));
            Assert.Equal(("path=a.txt, content=<11 chars>", 1L), (e.DataSummary, e.At));
            j.Done("cv", "run", "r1", "c1", "write_file", false, "declined");
            j.Done("cv", "run", "r1", "c1", "write_file", true, "Wrote 11 characters");
            j.Intent("cv", "run", "r2", "c1", "write_file", null);
            Assert.Equal(JournalSource.Done, j.Find("c1", out e));
            Assert.Equal((true, "Wrote 11 characters", 3L), (e.Success.Value, e.DataSummary, e.At));
            Assert.Equal(JournalSource.NoRecord, j.Find("c2", out e));
            Assert.Null(e);
            var inert = new ChatController.CallJournal(null, null);
            inert.Intent("cv", "run", "r1", "c1", "read_file", null);
            Assert.Equal(JournalSource.NoRecord, inert.Find("c1", out _));
        }

        // ClipForHistory: within the cap unchanged; the latest answer keeps more of its end; a cap below the mark
        // leaves only the mark.
        [Theory]
        [InlineData(200, 200, false, 200, 0, 0)]
        [InlineData(300, 200, true, 200, 54, 127)]
        [InlineData(300, 200, false, 200, 109, 72)]
        [InlineData(300, 10, true, 19, 0, 0)]
        public void HistoryClip(int length, int cap, bool latest, int clippedLength, int head, int tail)
        {
            var text = new string('x', length);
            var clipped = ChatController.ClipForHistory(text, cap, latest);
            Assert.Equal(clippedLength, clipped.Length);
            if (length > cap) Assert.Equal(new string('x', head) + ChatController.TruncationMark + new string('x', tail), clipped);
        }

        // HistoryBlock: none for an empty history; only the last six turns, each on one line; prompts cut at 400
        // without a mark. BoundTurns: the same list when it fits; the oldest dropped past the budget, two kept.
        [Fact]
        public void HistoryBlockAndBounds()
        {
            Assert.Equal("", ChatController.HistoryBlock(new List<ConversationTurn>()));
            var turns = Enumerable.Range(0, 8).Select(i => new ConversationTurn(i % 2 == 0 ? "user" : "assistant", "turn " + i + "\n  x")).ToList();
            turns.Add(new ConversationTurn("user", new string('q', 500)));
            var block = ChatController.HistoryBlock(turns);
            Assert.Equal("[recent conversation — background only, not the task]\nBrariBex: turn 3 x\nUser: turn 4 x\nBrariBex: turn 5 x\nUser: turn 6 x\nBrariBex: turn 7 x\nUser: "
                + new string('q', 400) + "\n[/recent conversation]\n\n", block);

            Assert.Same(turns, ChatController.BoundTurns(turns));
            var big = Enumerable.Range(0, 4).Select(i => new ConversationTurn("user", new string('b', 300_000))).ToList();
            Assert.Equal(2, ChatController.BoundTurns(big).Count);
            Assert.Same(big[3], ChatController.BoundTurns(big)[1]);
            Assert.Null(ChatController.BoundTurns(null));
        }
    }

    /// <summary>
    /// A loopback pass-through to the appliance stand-in that keeps what the client sent; with Unsigned it answers
    /// the box key request itself as a box that does not sign.
    /// </summary>
    internal sealed class Tap : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder _sent = new StringBuilder();
        public bool Unsigned;

        public Tap(string target)
        {
            var to = new Uri(target);
            _listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    var server = new TcpClient();
                    await server.ConnectAsync(to.Host, to.Port);
                    _ = Pump(client.GetStream(), server.GetStream(), true);
                    _ = Pump(server.GetStream(), client.GetStream(), false);
                }
            });
        }

        public string Url { get; }
        public string Sent { get { lock (_sent) return _sent.ToString(); } }

        private async Task Pump(NetworkStream from, NetworkStream to, bool up)
        {
            var buf = new byte[65536];
            try
            {
                for (int n; (n = await from.ReadAsync(buf, 0, buf.Length)) > 0;)
                {
                    var text = Encoding.UTF8.GetString(buf, 0, n);
                    if (up && Unsigned && text.StartsWith("GET /agent/box_pubkey "))
                    {
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 17\r\n\r\n{\"signing\":false}");
                        await from.WriteAsync(reply, 0, reply.Length);
                        continue;
                    }
                    if (up) lock (_sent) _sent.Append(text);
                    await to.WriteAsync(buf, 0, n);
                }
            }
            catch { }
            finally { to.Close(); from.Close(); }
        }

        public void Dispose() => _listener.Stop();
    }
}

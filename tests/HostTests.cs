using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrariBex.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.Web.WebView2.Wpf;
using Xunit;

namespace BrariBex.Tests
{
    // Opening the panel, the options, error reports and the theme, and the rules the error reports rest on.
    public class HostTests
    {
        private static string Spool => Path.Combine(Fixture.Store, "pending-reports.json");

        // Shares write and delete, so reading never makes the reporter's own write fail.
        private static string SpoolText()
        {
            using (var f = new FileStream(Spool, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(f)) return r.ReadToEnd();
        }

        private static string[] SpoolLines() => SpoolText().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        private static void Until(Func<bool> done, string what, int ms = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Try(done))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(what);
                Thread.Sleep(100);
            }
        }

        private static bool Try(Func<bool> f) { try { return f(); } catch (IOException) { return false; } }

        private sealed class Fault : Exception
        {
            private readonly string _stack;
            public Fault(string message, string stack) : base(message) { _stack = stack; }
            public override string StackTrace => _stack;
        }

        // The command opens the tool window, the page loads and is themed, `ready` is answered with `state`.
        [Fact]
        public void OpenChatPanel()
        {
            using (var chat = new Chat())
            {
                Assert.Same(chat.Page, ((WebView2)chat.Window.Content).CoreWebView2);
                Assert.Equal("https://braribex.local/index.html", chat.Page.Source);
                Assert.Contains("--vscode-editor-background:#252526;", chat.Page.LastScript);
                var state = chat.Ready();
                Assert.Equal(Backend.Shared.Url, (string)state["url"]);
                Assert.False((bool)state["signedIn"]);
                Assert.Equal("ask", (string)state["approvalMode"]);
                Assert.Equal("1.7.231", (string)state["version"]);
            }
        }

        // The options page's settings are read by the package and the chat, and a change is followed.
        [Fact]
        public void OptionsAreUsed()
        {
            using (var chat = new Chat(options: o =>
            {
                o.BaseUrl = Backend.Shared.Url + "/";
                o.DefaultApprovalMode = BrariBexApprovalMode.Auto;
                o.AllowUnsignedDev = true;
                o.PinnedKeyId = " key-7 ";
            }))
            {
                var s = chat.Package.Settings;
                Assert.Equal((Backend.Shared.Url, true, "key-7"), (s.BackendUrl, s.AllowUnsignedDev, s.PinnedKeyId));
                var state = chat.Ready();
                Assert.Equal((Backend.Shared.Url, "auto"), ((string)state["url"], (string)state["approvalMode"]));

                var other = Fixture.FreeUrl();
                Chat.OnMain(() => { var page = chat.Package.GetOptions(); page.BaseUrl = other; page.SaveSettingsToStorage(); });
                Assert.Equal(other, (string)chat.Ready()["url"]);
            }
        }

        // A report is redacted, kept once in the spool while the inbox cannot be reached, and sent when
        // the package loads again.
        [Fact]
        public void ErrorReportsAreSpooledAndFlushedAtLoad()
        {
            var live = Backend.Shared.Url;
            using (var chat = new Chat())
            {
                Assert.Contains("signed in", chat.SignIn());
                Chat.OnMain(() => { var page = chat.Package.GetOptions(); page.BaseUrl = Fixture.FreeUrl(); page.SaveSettingsToStorage(); chat.Package.RefreshSettings(); });
                for (var i = 0; i < 2; i++)
                {
                    try { throw new InvalidOperationException("GET https://bob:hunter2@example.test/x?token=abc123 failed"); }
                    catch (Exception e) { Log.Error("job15.flush", e); }
                }
                Until(() => SpoolText().Contains("job15.flush"), "nothing was spooled");
                Thread.Sleep(500);
                Assert.Single(SpoolLines(), l => l.Contains("job15.flush"));
            }
            using (new Chat(live, reset: false))
            {
                Until(() => !File.Exists(Spool), "the spool was not flushed at load");
                var log = Backend.Shared.Log().ToString();
                Assert.Contains("job15.flush", log);
                Assert.DoesNotContain("hunter2", log);
                Assert.DoesNotContain("abc123", log);
            }
        }

        // The panel's CSS variables follow the VS theme, on navigation and on a theme change.
        [Fact]
        public void PanelFollowsTheme()
        {
            using (var chat = new Chat())
            {
                Assert.Contains("--vscode-foreground:#f1f1f1;", chat.Page.LastScript);
                try
                {
                    Chat.OnMain(() => VSColorTheme.ChangeTheme(dark: false));
                    chat.WaitIdle();
                    Assert.Contains("--vscode-editor-background:#f5f5f5;", chat.Page.LastScript);
                    Assert.Contains("--vscode-foreground:#1e1e1e;", chat.Page.LastScript);
                }
                finally { Chat.OnMain(() => VSColorTheme.ChangeTheme(dark: true)); }
            }
        }

        [Theory]
        [InlineData("see https://bob:pw@host/x", "see https://«redacted»@host/x")]
        [InlineData("Authorization: Bearer abcdefgh12345", "Authorization: Bearer «redacted»")]
        [InlineData("key sk-abcdefghij1234 and ghp_0123456789abc", "key «redacted» and «redacted»")]
        [InlineData("GET /a?x=1&api_key=s3cr3t&password=p", "GET /a?x=1&api_key=«redacted»&password=«redacted»")]
        [InlineData("at /home/carol/src/a.cs and C:\\Users\\Dave\\b.cs", "at /home/~/src/a.cs and C:\\Users\\~\\b.cs")]
        [InlineData("nothing secret: token 12345", "nothing secret: token 12345")]
        public void RedactionRules(string input, string expected) => Assert.Equal(expected, ErrorReporter.Redact(input));

        // Dedup: the same type, op and stack (digits folded) is reported once; another op is another report.
        // Spool: an unconfigured inbox spools; at most 50 records, the oldest dropped.
        [Fact]
        public void DedupAndSpoolRules()
        {
            Fixture.ResetStore();
            ErrorReporter.Configure(() => null, () => null);
            ErrorReporter.Report(new Fault("a", "at A.B() in a.cs:line 42"), op: "rules.dedup");
            Until(() => SpoolText().Contains("|rules.dedup|"), "nothing was spooled");
            ErrorReporter.Report(new Fault("a", "at A.B() in a.cs:line 57"), op: "rules.dedup");
            ErrorReporter.Report(new Fault("a", "at A.B() in a.cs:line 42"), op: "rules.other");
            Until(() => SpoolText().Contains("|rules.other|"), "the other op was not spooled");
            Thread.Sleep(500);
            Assert.Single(SpoolLines(), l => l.Contains("|rules.dedup|"));

            for (var i = 0; i < 55; i++)
            {
                ErrorReporter.Report(new Fault("b", "at C.D()"), op: "rules.bound." + i);
                Until(() => SpoolText().Contains("|rules.bound." + i + "|"), "record " + i + " was not spooled");
            }
            var lines = SpoolLines();
            Assert.Equal(50, lines.Length);
            Assert.DoesNotContain(lines, l => l.Contains("rules.dedup"));
        }

        // Flush: a refused token (401) keeps the records for a later session; a good one sends them and
        // removes the spool.
        [Fact]
        public void FlushKeepsWhatIsRefused()
        {
            string token;
            using (var chat = new Chat())
            {
                chat.SignIn();
                token = TokenStore.Get();
            }
            ErrorReporter.Configure(() => null, () => null);
            Fixture.ResetStore();
            ErrorReporter.Report(new Fault("c", "at E.F()"), op: "rules.flush");
            Until(() => SpoolText().Contains("|rules.flush|"), "nothing was spooled");

            // On the main thread: a report made there after the flush is still taken.
            ErrorReporter.Configure(() => Backend.Shared.Url, () => "not-a-token");
            Assert.Equal(0, Chat.OnMain(() => ErrorReporter.FlushAsync()).Result);
            Assert.Contains("|rules.flush|", SpoolText());
            Chat.OnMain(() => ErrorReporter.Report(new Fault("d", "at G.H()"), op: "rules.guard"));
            Until(() => SpoolText().Contains("|rules.guard|"), "a report on the thread that flushed was dropped");

            ErrorReporter.Configure(() => Backend.Shared.Url, () => token);
            Assert.True(Task.Run(ErrorReporter.FlushAsync).Result >= 1);
            Assert.Contains("rules.flush", Backend.Shared.Log().ToString());
            Assert.False(File.Exists(Spool));
        }
    }
}

// The fixture every test shares. API (namespace BrariBex.Tests):
//
//   Fixture.AppData        temporary LocalApplicationData (XDG_DATA_HOME), set before anything reads it;
//                          XDG_CONFIG_HOME (Mono's ProtectedData keys) points into the same temp root.
//   Fixture.Store          AppData/BrariBex, the extension's store (token, prefs, conversations, spool, log).
//   Fixture.NewFolder()    a fresh empty temp folder (e.g. a solution folder).
//   Fixture.FreeUrl()      http://127.0.0.1:PORT with nothing listening (a server that is down).
//   Fixture.ResetStore()   empties the store (keeps log.txt) and the saved options; Chat's ctor calls it.
//
//   Backend.Shared         the appliance stand-in (stubs/backend), started once as a child process on a free
//                          loopback port. new Backend(("STANDIN_TOKEN_TTL_S","5")) starts an extra instance
//                          with env vars (Dispose it). b.Url, b.Get(path) -> JToken, b.Log() -> GET /_standin/log.
//                          Every instance stops when the test process ends.
//
//   using (var chat = new Chat(backendUrl: null, solution: null, file: null, selection: null, options: null, reset: true))
//                          opens the chat exactly as the program does: store emptied (unless reset: false; the token
//                          and spool then stay), options saved (BaseUrl = backendUrl or Backend.Shared, then
//                          `options(page)`), package created and initialised, command 0x0100 run through
//                          the menu command service, ChatToolWindow made, its WebView2 navigated; waits until idle.
//     chat.Package / chat.Window / chat.Controller / chat.Page (the stand-in CoreWebView2: Source, LastScript,
//                                              RequestPermission(kind)) / chat.Host / chat.Solution (its folder)
//     chat.Send(object or JSON string)         delivers a message from the page
//     chat.WaitFor(type, pred = null, ms)      next posted message of that type (after the last one WaitFor
//                                              returned) matching pred; fails the test on timeout
//     chat.Posted                              snapshot of every posted message (JObject)
//     chat.Skip()                              WaitFor looks only at messages posted from now on
//     chat.WaitIdle(ms)                        until no task started through the JoinableTaskFactory since this chat
//                                              began (its handlers in flight) runs; fails the test on timeout
//     chat.Ready()                             sends {"type":"ready"} and returns the "state" message
//     chat.SignIn(user = "alice", pass = null, code = null)   the real login flow, answering its dialogs;
//                                              returns the final message box text ("...signed in as...")
//     chat.Dispose()                           closes open dialogs, disposes the window, waits (10 s) until idle,
//                                              and stops the runs the signed-in account left working on the server
//   Dialogs (WinForms, modal on the main thread; answered as a person would):
//     Chat.Dialog(ms)                          the open dialog form (waits for one)
//     Chat.Answer(value = null, ms)            fills the dialog's TextBox, or picks `value` in its ListBox, or
//                                              types a path into a file dialog (several: "\"a\" \"b\""), then
//                                              presses OK / Open; returns the dialog's title and label texts
//     Chat.Cancel(ms)                          presses Cancel (or closes it); returns the dialog's text
//     Chat.OnMain(() => ...)                   runs code on the main thread
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrariBex.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VisualStudio.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace BrariBex.Tests
{
    public static class Fixture
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "braribex-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string AppData = Path.Combine(Root, "data");
        public static string Store => Path.Combine(AppData, "BrariBex");

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            // The test host ends without running exit handlers: remove the folders of test runs that have ended.
            foreach (var old in Directory.GetDirectories(Path.GetTempPath(), "braribex-tests-*"))
            {
                try { if (!Directory.Exists("/proc/" + old.Substring(old.LastIndexOf('-') + 1))) Directory.Delete(old, true); } catch { }
            }
        }

        public static string NewFolder()
        {
            var dir = Path.Combine(Root, "f" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>http://127.0.0.1:PORT with nothing listening on PORT (a server that is down).</summary>
        public static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        public static void ResetStore()
        {
            if (Directory.Exists(Store))
            {
                foreach (var f in Directory.GetFiles(Store).Where(f => Path.GetFileName(f) != "log.txt")) File.Delete(f);
                foreach (var d in Directory.GetDirectories(Store)) Directory.Delete(d, true);
            }
            var options = Path.Combine(AppData, "VisualStudio.StandIn");
            if (Directory.Exists(options)) Directory.Delete(options, true);
        }

        /// <summary>The repository root (the folder holding stubs/).</summary>
        public static string RepoRoot
        {
            get
            {
                var dir = Path.GetDirectoryName(typeof(Fixture).Assembly.Location);
                while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                return dir ?? throw new DirectoryNotFoundException("repository root");
            }
        }
    }

    /// <summary>The appliance stand-in as a child process on a free loopback port.</summary>
    public sealed class Backend : IDisposable
    {
        private static readonly Lazy<Backend> _shared = new Lazy<Backend>(() => new Backend());
        public static Backend Shared => _shared.Value;

        private readonly Process _process;
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public Backend(params (string name, string value)[] env)
        {
            var dll = Path.Combine(Fixture.RepoRoot, "stubs", "backend", "bin", "Debug", "net10.0", "backend.dll");
            if (!File.Exists(dll)) throw new FileNotFoundException("build stubs/backend first (README's first command)", dll);
            Url = Fixture.FreeUrl();
            // Through sh, which stops the backend when its stdin (a pipe from this process) closes: at Dispose,
            // or when the test process ends however it ends.
            var psi = new ProcessStartInfo("/bin/sh", "-c 'dotnet \"$0\" --urls \"$1\" & read _; kill $!' \"" + dll + "\" " + Url)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine("backend: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            var until = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try { if (Http.GetAsync(Url + "/health").Result.StatusCode == HttpStatusCode.OK) break; } catch { }
                if (_process.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("backend stand-in did not start at " + Url);
                Thread.Sleep(200);
            }
        }

        public string Url { get; }

        public JToken Get(string path) => JToken.Parse(Http.GetStringAsync(Url + path).Result);

        /// <summary>Diagnostics, endpoint reports and USB events the stand-in received.</summary>
        public JToken Log() => Get("/_standin/log");

        public void Dispose()
        {
            try { _process.StandardInput.Close(); _process.WaitForExit(10000); } catch { }
        }
    }

    /// <summary>The chat, opened exactly as the program opens it, with the page played by the test.</summary>
    public sealed class Chat : IDisposable
    {
        private readonly List<JObject> _posted = new List<JObject>();
        private int _cursor;

        public Chat(string backendUrl = null, string solution = null, string file = null, string selection = null, Action<BrariBexOptionsPage> options = null, bool reset = true)
        {
            if (reset) Fixture.ResetStore();
            var page = new BrariBexOptionsPage { BaseUrl = backendUrl ?? Backend.Shared.Url };
            options?.Invoke(page);
            page.SaveSettingsToStorage();

            Solution = solution ?? Fixture.NewFolder();
            Host = new Host(Solution, file, selection);
            Host.Posted += json => { lock (_posted) { _posted.Add(JObject.Parse(json)); Monitor.PulseAll(_posted); } };
            Package = Host.Load<BrariBexPackage>();
            Host.Invoke(BrariBexPackage.CommandSet, BrariBexPackage.OpenChatCommandId);
            WaitIdle();
            Page = Host.Page ?? throw new InvalidOperationException("the chat's WebView2 got no core");
            Window = (ChatToolWindow)ThreadHelper.JoinableTaskFactory.Run(() => Package.ShowToolWindowAsync(typeof(ChatToolWindow), 0, false, CancellationToken.None));
            Controller = (ChatController)typeof(ChatToolWindow).GetField("_controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
        }

        public Host Host { get; }
        public string Solution { get; }
        public BrariBexPackage Package { get; }
        public ChatToolWindow Window { get; }
        public ChatController Controller { get; }
        public CoreWebView2 Page { get; }

        public List<JObject> Posted { get { lock (_posted) return _posted.ToList(); } }

        public void Send(object message) => Host.Send(message as string ?? JsonConvert.SerializeObject(message));

        public JObject WaitFor(string type, Func<JObject, bool> pred = null, int ms = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            lock (_posted)
            {
                while (true)
                {
                    for (var i = _cursor; i < _posted.Count; i++)
                    {
                        if ((string)_posted[i]["type"] == type && (pred == null || pred(_posted[i]))) { _cursor = i + 1; return _posted[i]; }
                    }
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("no \"" + type + "\" message; posted: " + string.Join(" ", _posted.Skip(_cursor).Select(m => m.ToString(Formatting.None))));
                    Monitor.Wait(_posted, left);
                }
            }
        }

        public void Skip() { lock (_posted) _cursor = _posted.Count; }

        public void WaitIdle(int ms = 60000) => Assert.True(Host.WaitIdle(TimeSpan.FromMilliseconds(ms)), "the handlers in flight did not finish");

        public JObject Ready()
        {
            Send(new { type = "ready" });
            return WaitFor("state");
        }

        public string SignIn(string user = "alice", string pass = null, string code = null)
        {
            Send(new { type = "login" });
            Answer(OnMain(() => Package.GetOptions().NormalizedBaseUrl));
            Answer("Local account");
            Answer(user);
            Answer(pass ?? user);
            if (code != null) Answer(code);
            var said = Answer();
            WaitIdle();
            return said;
        }

        public static T OnMain<T>(Func<T> f) => ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return f();
        });

        public static void OnMain(Action a) => OnMain(() => { a(); return 0; });

        public static Form Dialog(int ms = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                var form = OnMain(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !f.IsDisposed && f.DialogResult == DialogResult.None));
                if (form != null) return form;
                if (DateTime.UtcNow > until) throw new TimeoutException("no dialog opened");
                Thread.Sleep(50);
            }
        }

        public static string Answer(string value = null, int ms = 20000)
        {
            var form = Dialog(ms);
            return OnMain(() =>
            {
                var said = TextOf(form);
                var all = All(form).ToList();
                if (all.OfType<TextBox>().FirstOrDefault() is TextBox box) { if (value != null) box.Text = value; }
                else if (all.OfType<ListBox>().FirstOrDefault() is ListBox list) { if (value != null) list.SelectedItem = list.Items.Cast<object>().First(i => i.ToString() == value); }
                else if (all.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown) is ComboBox name && value != null) name.Text = value;
                Press(form, Button(form, "OK", "Open") ?? form.AcceptButton as Button);
                return said;
            });
        }

        public static string Cancel(int ms = 20000)
        {
            var form = Dialog(ms);
            return OnMain(() =>
            {
                var said = TextOf(form);
                var cancel = Button(form, "Cancel") ?? form.CancelButton as Button;
                if (cancel != null) Press(form, cancel); else form.Close();
                return said;
            });
        }

        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        private static Button Button(Form form, params string[] texts)
            => All(form).OfType<Button>().FirstOrDefault(b => texts.Contains(b.Text.Replace("&", "")));

        private static void Press(Form form, Button b)
        {
            if (b == null) throw new InvalidOperationException("no such button on \"" + form.Text + "\"");
            b.PerformClick();
        }

        private static string TextOf(Form form)
            => form.Text + "\n" + string.Join("\n", All(form).OfType<Label>().Select(l => l.Text));

        public void Dispose()
        {
            OnMain(() =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close();
                Window.Dispose();
            });
            Host.WaitIdle(TimeSpan.FromSeconds(10));
            StopRuns();
        }

        // Runs this account left on the server would be picked up by the next test's "ready": stop them.
        private void StopRuns()
        {
            var token = TokenStore.Get();
            if (token == null) return;
            try
            {
                var url = OnMain(() => Package.GetOptions().NormalizedBaseUrl);
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    for (var i = 0; i < 50; i++)
                    {
                        var live = JObject.Parse(http.GetStringAsync(url + "/agent/runs").Result)["runs"].Where(r => !(bool)r["done"]).ToList();
                        if (live.Count == 0) return;
                        foreach (var r in live) http.PostAsync(url + "/agent/runs/" + Uri.EscapeDataString((string)r["run_id"]) + "/stop", null).Wait();
                        Thread.Sleep(100);
                    }
                }
            }
            catch { /* a server that is down has no runs to stop */ }
        }
    }
}

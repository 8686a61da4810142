// A plain stand-in of the WebView2 runtime and control (Microsoft.Web.WebView2), for running the extension
// outside Visual Studio. No page is rendered: the host sees what the extension posts to the page
// (WebMessagePosted) and delivers the page's messages (ReceiveWebMessage).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind) { PermissionKind = kind; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok) { IsSuccess = ok; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> _hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised (stand-in only) when a control gets its core, so the host can attach to it.</summary>
        public static event Action<CoreWebView2> Created;
        internal static void RaiseCreated(CoreWebView2 core) => Created?.Invoke(core);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        /// <summary>The last script run (stand-in only).</summary>
        public string LastScript { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>Raised (stand-in only) with each JSON message posted to the page.</summary>
        public event Action<string> WebMessagePosted;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => _hosts[hostName] = folderPath;

        /// <summary>Succeeds when the URL names a file in a mapped folder; NavigationCompleted follows on the main thread.</summary>
        public void Navigate(string uri)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Source = uri;
            var u = new Uri(uri);
            var ok = _hosts.TryGetValue(u.Host, out var dir) && File.Exists(Path.Combine(dir, u.AbsolutePath.TrimStart('/')));
            OnMain(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok)));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            LastScript = javaScript;
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => WebMessagePosted?.Invoke(webMessageAsJson);

        /// <summary>The host delivers a message from the page: WebMessageReceived is raised on the main thread.</summary>
        public void ReceiveWebMessage(string json)
            => OnMain(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));

        /// <summary>The page asks for a permission (the microphone, to dictate); returns the state the handlers set.</summary>
        public CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs(kind);
            ThreadHelper.JoinableTaskFactory.Run(async () => { await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(); PermissionRequested?.Invoke(this, e); });
            return e.State;
        }

        private static void OnMain(Action a)
            => ThreadHelper.JoinableTaskFactory.RunAsync(async () => { await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(alwaysYield: true); a(); }).FileAndForget("standin/webview2");
    }
}

namespace Microsoft.Web.WebView2.Wpf
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The control (a plain class here: no WPF).</summary>
    public class WebView2
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.RaiseCreated(CoreWebView2);
            }
            return Task.CompletedTask;
        }
    }
}

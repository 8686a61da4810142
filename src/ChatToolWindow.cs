using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Wpf;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// The chat tool window: a WebView2 showing the panel page from the <c>webview</c> folder beside the
    /// assembly, themed by a <see cref="WebviewHost"/> and answered by a <see cref="ChatController"/>.
    /// VS creates it by reflection, so it keeps a public parameterless constructor and a fixed GUID.
    /// </summary>
    [Guid("04F50642-0223-4461-A043-5CD4D188DC54")]
    public sealed class ChatToolWindow : ToolWindowPane
    {
        private readonly WebView2 _webView;
        private WebviewHost _host;
        private ChatController _controller;

        public ChatToolWindow()
        {
            Caption = "BrariBex";
            // InitializeAsync navigates itself, so no Source is set here.
            _webView = new WebView2();
            Content = _webView;
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            var pkg = (Package as AsyncPackage) ?? BrariBexPackage.Instance;
            _host = new WebviewHost();
            _controller = new ChatController(_host, pkg);
            // Subscribed before InitializeAsync: the host drops messages that arrive with no handler,
            // and the page's first "ready" can come as soon as it navigates.
            _host.OnMessage += _controller.Handle;
            var assetsDir = Path.Combine(Path.GetDirectoryName(typeof(ChatToolWindow).Assembly.Location), "webview");
            pkg.JoinableTaskFactory.RunAsync(async () =>
            {
                try { await _host.InitializeAsync(_webView, assetsDir, pkg); }
                catch (Exception e) { Log.Error("ChatToolWindow.Init", e); }
            }).FileAndForget("braribex/vs/chatwindow/init");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _host != null) _host.OnMessage -= _controller.Handle;
            base.Dispose(disposing);
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// Owns the in-tool <see cref="WebView2"/>: it virtual-host-maps the bundled webview assets,
    /// loads the webview React bundle, and themes its chrome from the active Visual
    /// Studio palette. Every WebView2 interaction runs on the Visual Studio main thread.
    ///
    /// Theming: the webview CSS reads a large set of <c>--vscode-*</c> custom properties. We map
    /// each one to the nearest Visual Studio theme colour so the React UI
    /// blends with the IDE in both dark and light mode. The mapping is applied on navigation
    /// completion and re-applied whenever VS signals a theme change.
    /// </summary>
    public class WebviewHost
    {
        private WebView2 _webview;
        private string _assetsDir;

        private AsyncPackage _pkg;
        private bool _themeHooked;

        /// <summary>Virtual host name that serves the on-disk assets directory.</summary>
        private const string VirtualHost = "braribex.local";

        /// <summary>Page the virtual host should load on first navigation.</summary>
        private const string StartUrl = "https://" + VirtualHost + "/index.html";

        /// <summary>Violet brand accent (#7c3aed) used for primary action backgrounds and focus.</summary>
        private static readonly Color Violet = Color.FromArgb(0x7C, 0x3A, 0xED);

        /// <summary>
        /// Raised on the UI thread when the webview posts a message. Payload is the posted
        /// JSON object; a non-object JSON value is wrapped as <c>{ "type": value }</c>.
        /// </summary>
        public event Func<JObject, Task> OnMessage;

        /// <summary>
        /// Prepare the WebView2 userData directory, create its environment, locate its core, wire the
        /// virtual host, subscribe to message/permission/navigation events, subscribe once to theme
        /// changes, and navigate to the start page.
        /// Must be awaited once after the WebView2 control's constructor.
        /// </summary>
        public async Task InitializeAsync(WebView2 webview, string assetsDir, AsyncPackage pkg)
        {
            // The WebView2 control expects thread affinity, so run the whole setup on the UI thread.
            _webview = webview ?? throw new ArgumentNullException(nameof(webview));
            _assetsDir = assetsDir ?? throw new ArgumentNullException(nameof(assetsDir));
            _pkg = pkg ?? throw new ArgumentNullException(nameof(pkg));

            // Everything after this point touches the WebView2 control and VS services, so the
            // rest of setup must run on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrariBex", "WebView2");
            // Creation can fail quietly here; a missing or unwritable folder then shows up as an
            // exception from CoreWebView2Environment.CreateAsync below.
            try { Directory.CreateDirectory(userData); } catch { /* environment creation will surface the failure */ }

            // A null browser folder selects the installed WebView2 runtime; the user data folder
            // sits under LocalAppData so the profile does not land in the IDE's install folder.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await webview.EnsureCoreWebView2Async(env);

            var core = webview.CoreWebView2;
            // EnsureCoreWebView2Async can finish without a core; stop here instead of failing
            // later on a null dereference.
            if (core == null) throw new InvalidOperationException("WebView2 core failed to initialize.");

            var settings = core.Settings;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            core.SetVirtualHostNameToFolderMapping(VirtualHost, _assetsDir,
                CoreWebView2HostResourceAccessKind.Allow);

            // Handlers are attached before Navigate so the first NavigationCompleted applies the
            // theme and early page messages are not lost.
            core.WebMessageReceived += OnWebMessageReceived;
            core.PermissionRequested += OnPermissionRequested;
            core.NavigationCompleted += OnNavigationCompleted;

            // ThemeChanged is a static event; the flag stops a second InitializeAsync call on this
            // instance from adding a second handler.
            if (!_themeHooked)
            {
                VSColorTheme.ThemeChanged += OnThemeChanged;
                _themeHooked = true;
            }

            core.Navigate(StartUrl);
        }

        /// <summary>
        /// Serialize <paramref name="message"/> to JSON and post it with the native
        /// <c>PostWebMessageAsJson</c> API (raw object, not a single-encoded string).
        /// </summary>
        public void Post(object message)
        {
            if (message == null) return;

            // Serializing on the caller's thread means a serialization error reaches the caller,
            // not the fire-and-forget task.
            var json = JsonConvert.SerializeObject(message);

            Forget(ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                var core = _webview?.CoreWebView2;
                // If Post runs before initialization finishes, or after the control has lost its
                // core, the message is dropped without error.
                if (core == null) return;
                // PostWebMessageAsJson delivers a parsed object as event.data, so the page needs
                // no JSON.parse call.
                core.PostWebMessageAsJson(json);
            }).Task);
        }

        /// <summary>
        /// Re-apply the VS-derived <c>--vscode-*</c> mapping to the webview CSS. Called on
        /// navigation completion and on every VS theme change. The CSS is written into the page's
        /// existing <c>&lt;style id="nc-theme"&gt;</c> node, so it is safe to call as many times as needed.
        /// </summary>
        public void ApplyTheme()
        {
            Forget(ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                var core = _webview?.CoreWebView2;
                if (core == null) return;

                var css = BuildThemeCss();
                // Serializing the CSS as JSON turns it into a quoted, escaped JavaScript string
                // literal that can be spliced into the script.
                var jsLiteral = JsonConvert.SerializeObject(css);
                var script =
                    "(function(){var s=document.getElementById('nc-theme');" +
                    "if(s){s.textContent=" + jsLiteral + ";}})();";

                try { await core.ExecuteScriptAsync(script); }
                catch { /* navigation may have torn down the page; next NavigationCompleted re-applies */ }
            }).Task);
        }

        // ---------------------------------------------------------------- internals

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnWebMessageReceived));

            JObject payload;
            try
            {
                // WebMessageAsJson is the raw JSON serialization of the posted object.
                // JToken.Parse handles objects, arrays, strings, numbers and bools; we
                // always want an object at the ai-tools boundary, so coerce otherwise.
                var token = JToken.Parse(e.WebMessageAsJson);
                // A non-object value is wrapped, so a posted "ping" arrives as {"type":"ping"}; a
                // JSON null token gives type "".
                payload = token as JObject ?? new JObject { ["type"] = token?.ToString() ?? string.Empty };
            }
            catch
            {
                return; // malformed JSON from the webview — drop silently
            }

            // Copy the event to a local so an unsubscribe between the check and the call cannot
            // cause a null invoke.
            var handler = OnMessage;
            if (handler == null) return;

            // The handler runs asynchronously so this event callback returns at once instead of
            // blocking on it.
            Forget(ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try { await handler(payload); }
                catch { /* never let a handler exception tear down the webview event pump */ }
            }).Task);
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnPermissionRequested));
            // Only microphone requests are granted here; every other permission kind keeps
            // WebView2's default handling.
            if (e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                e.State = CoreWebView2PermissionState.Allow;
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnNavigationCompleted));
            // Failed or cancelled navigations have no page to style.
            if (!e.IsSuccess) return;
            ApplyTheme();
        }

        private void OnThemeChanged(ThemeChangedEventArgs e) => ApplyTheme();

        /// <summary>
        /// Map Visual Studio environment colours onto the <c>--vscode-*</c> custom properties the
        /// webview reads. Safe defaults are substituted per-key when a theme colour is unavailable.
        /// </summary>
        /// <remarks>
        /// <see cref="VSColorTheme.GetThemedColor(ThemeResourceKey)"/> requires the VS main thread,
        /// which this helper asserts — call from the UI thread only.
        /// </remarks>
        private static string BuildThemeCss()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(BuildThemeCss));

            // These fallbacks are dark colours, used only when a key cannot be read or resolves to
            // a fully transparent colour.
            var window    = SafeColor(EnvironmentColors.ToolWindowBackgroundColorKey, Color.FromArgb(0x1E, 0x1E, 0x1E));
            var windowFg  = SafeColor(EnvironmentColors.ToolWindowTextColorKey,       Color.FromArgb(0xCC, 0xCC, 0xCC));
            var border    = SafeColor(EnvironmentColors.ToolWindowBorderColorKey,     Color.FromArgb(0x45, 0x45, 0x45));

            // Input colours fall back to the tool-window colours resolved above, so window,
            // windowFg and border must be computed first.
            var input     = SafeColor(EnvironmentColors.ComboBoxBackgroundColorKey,   window);
            var inputBorder = SafeColor(EnvironmentColors.ComboBoxBorderColorKey,     border);
            var inputFg   = SafeColor(EnvironmentColors.ComboBoxTextColorKey,         windowFg);

            // The fallback thumb sits 30% of the way from the background to the text colour; for
            // #1e1e1e toward #cccccc each channel is 30 + (204-30)*0.30 ≈ 82, giving #525252.
            var thumb       = SafeColor(EnvironmentColors.ScrollBarThumbBackgroundColorKey,      Mix(window, windowFg, 0.30));
            var thumbHover  = SafeColor(EnvironmentColors.ScrollBarThumbMouseOverBackgroundColorKey, Mix(window, windowFg, 0.45));
            var hoverOverlay= SafeColor(EnvironmentColors.CommandBarMouseOverBackgroundBeginColorKey, Mix(window, windowFg, 0.12));

            // Weighted luminance below 0.5 counts as dark; #1e1e1e gives 30/255 ≈ 0.12.
            var isDark       = Luminance(window) < 0.5;
            var descFg       = Mix(windowFg, window, 0.40);
            // Raised surfaces move away from the background: lighter in dark themes, darker in
            // light ones.
            var editorWidget = isDark ? Lighten(window, 0.05) : Darken(window, 0.03);
            var codeBlock    = isDark ? Lighten(window, 0.08) : Darken(window, 0.05);
            // CSS receives opaque hex only, so a see-through violet is imitated by blending 35%
            // violet into the background.
            var selectionBg  = Mix(window, Violet, 0.35); // translucent-violet simulation

            var sb = new StringBuilder(1400);
            sb.Append(":root{");

            // Text / foreground tones.
            AddColor(sb, "--vscode-foreground",            windowFg);
            AddColor(sb, "--vscode-descriptionForeground", descFg);
            AddRaw  (sb, "--vscode-errorForeground",       "#f85149");

            // Editor/panel typography tokens consumed by the React bundle.
            AddRaw(sb, "--vscode-font-family", "\"Segoe UI\", sans-serif");
            AddRaw(sb, "--vscode-font-size", "13px");
            AddRaw(sb, "--vscode-editor-font-family", "\"Cascadia Mono\", Consolas, monospace");

            // Core editor / side bar surfaces.
            AddColor(sb, "--vscode-editor-background",       window);
            AddColor(sb, "--vscode-editor-foreground",       windowFg);
            AddColor(sb, "--vscode-sideBar-background",      window);
            AddColor(sb, "--vscode-editorWidget-background", editorWidget);
            AddColor(sb, "--vscode-panel-border",            border);

            // Combo/select chrome.
            AddColor(sb, "--vscode-input-background", input);
            AddColor(sb, "--vscode-input-border",     inputBorder);
            AddColor(sb, "--vscode-input-foreground", inputFg);

            // Buttons: primary (violet) and secondary (theme-derived).
            AddColor(sb, "--vscode-button-background",          Violet);
            AddRaw  (sb, "--vscode-button-foreground",          "#ffffff");
            // 12% toward white: red 0x7c=124 becomes 124 + 131*0.12 ≈ 140 (#8c).
            AddColor(sb, "--vscode-button-hoverBackground",     Lighten(Violet, 0.12));
            AddColor(sb, "--vscode-button-secondaryBackground", editorWidget);
            AddColor(sb, "--vscode-button-secondaryForeground", windowFg);

            // Dropdowns reuse the input palette.
            AddColor(sb, "--vscode-dropdown-background", input);
            AddColor(sb, "--vscode-dropdown-foreground", inputFg);

            // Hover overlay for transparent toolbar buttons.
            AddColor(sb, "--vscode-toolbar-hoverBackground", hoverOverlay);

            // Code blocks.
            AddColor(sb, "--vscode-textCodeBlock-background", codeBlock);

            // Scrollbars.
            AddColor(sb, "--vscode-scrollbarSlider-background",       thumb);
            AddColor(sb, "--vscode-scrollbarSlider-hoverBackground",  thumbHover);

            // Charts / status colours used by the progress widget.
            AddRaw(sb, "--vscode-charts-green",  "#3fb950");
            AddRaw(sb, "--vscode-charts-yellow", "#d29922");
            AddRaw(sb, "--vscode-charts-purple", "#b180d7");

            // Brand accent for focus and selection.
            AddColor(sb, "--vscode-focusBorder",              Violet);
            AddColor(sb, "--vscode-editor-selectionBackground", selectionBg);

            sb.Append("}");
            return sb.ToString();
        }

        private static void AddColor(StringBuilder sb, string name, Color c)
        {
            // Hex drops alpha, so every colour written here is opaque.
            sb.Append(name).Append(':').Append(Hex(c)).Append(';');
        }

        private static void AddRaw(StringBuilder sb, string name, string value)
        {
            sb.Append(name).Append(':').Append(value).Append(';');
        }

        /// <summary>
        /// Resolve a VS theme colour, falling back to <paramref name="fallback"/> when the
        /// key is unavailable or resolves to a fully transparent colour.
        /// </summary>
        private static Color SafeColor(ThemeResourceKey key, Color fallback)
        {
            try
            {
                var c = VSColorTheme.GetThemedColor(key);
                // A themed colour with alpha 0 counts as missing, because drawing with it would
                // leave the element invisible.
                return c.A == 0 ? fallback : c;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// The invariant culture keeps the hex digits ASCII whatever the IDE's locale.
        /// </summary>
        private static string Hex(Color c) => string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "#{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);

        private static double Luminance(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

        private static Color Mix(Color a, Color b, double t)
        {
            // t is clamped to [0,1], so the result always lies between the two input colours.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            var r = (int)Math.Round(a.R + (b.R - a.R) * t);
            var g = (int)Math.Round(a.G + (b.G - a.G) * t);
            var bb = (int)Math.Round(a.B + (b.B - a.B) * t);
            return Color.FromArgb(255, Clamp(r), Clamp(g), Clamp(bb));
        }

        private static Color Lighten(Color c, double t) => Mix(c, Color.FromArgb(255, 0xFF, 0xFF, 0xFF), t);
        private static Color Darken (Color c, double t) => Mix(c, Color.FromArgb(255, 0x00, 0x00, 0x00), t);

        private static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);

        /// <summary>Best-effort fire-and-forget that observes/suppresses exceptions.</summary>
        private static void Forget(Task task)
        {
            if (task == null) return;
            // The continuation reads the exception so a faulted fire-and-forget task never
            // surfaces as an unobserved task exception; it runs only on fault.
            task.ContinueWith(
                t => { _ = t.Exception; /* observe */ },
                TaskContinuationOptions.OnlyOnFaulted
                | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}

/*
 * Boots the extension inside Visual Studio. On background load it records itself as the static
 * instance, moves to the UI thread to snapshot the options page into an immutable settings object,
 * wires error reporting, and registers the open-chat menu command. The command handler opens the
 * single chat tool window asynchronously and logs failures to the activity log instead of
 * throwing. Settings are read from the options page by reflection on property names. The resulting
 * snapshot is swapped under a lock, so other threads always see a complete object.
 */
using System;
using System.ComponentModel.Design;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// BrariBex extension package. Registers the chat tool window, the options page and the
    /// open-chat command.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [InstalledProductRegistration("BrariBex", "Sovereign AI coding agent — chat, edit, run and verify, on your own infrastructure.", ManifestVersion)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(ChatToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false)]
    [ProvideOptionPage(typeof(BrariBexOptionsPage), "BrariBex", "General", 0, 0, true)]
    public sealed class BrariBexPackage : AsyncPackage
    {
        public const string PackageGuidString = "4E9B2C1A-7D3F-4A8B-9C2E-1F3A5B7C9D0E";
        public const string ManifestVersion = "1.7.231";
        /// <summary>
        /// The command set and the id together form the CommandID, which must match the command
        /// declared in Menus.ctmenu for the button to reach OnOpenChatCommand.
        /// </summary>
        public static readonly Guid CommandSet = new Guid("6A1D4E3C-9F5B-4CAD-BE40-3B5C7D9E1F20");
        public const int OpenChatCommandId = 0x0100;

        /// <summary>
        /// Guards swaps of _settings; readers take the lock too, so they get the latest published
        /// snapshot.
        /// </summary>
        private readonly object _settingsGate = new object();
        /// <summary>
        /// Starts as defaults so Settings is usable before InitializeAsync has read the options
        /// page.
        /// </summary>
        private BrariBexSettings _settings = BrariBexSettings.Defaults;

        /// <summary>
        /// Null until InitializeAsync runs, so static callers must allow for a missing instance.
        /// </summary>
        private static BrariBexPackage _instance;
        public static BrariBexPackage Instance => _instance;

        public BrariBexSettings Settings
        {
            get { lock (_settingsGate) return _settings; }
        }

        public string BackendUrl => Settings.BackendUrl;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);

            // Published before the error-reporter callbacks below can run, since they reach the
            // settings through this field.
            _instance = this;

            // RefreshSettings throws when called off the UI thread, so this switch must come
            // first.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            RefreshSettings();

            // Error reporting: backend URL + app token read fresh per call
            // so a mid-session Settings/login change is honoured without re-registering.
            ErrorReporter.Configure(() => _instance?.Settings?.BackendUrl, () => TokenStore.Get());
            // The flush is fired and forgotten off the UI thread; any failure is swallowed so a
            // reporting problem cannot fail package load.
            Task.Run(async () => { try { await ErrorReporter.FlushAsync().ConfigureAwait(false); } catch { } });

            // If the command service is unavailable, initialization still finishes but the menu
            // command is never registered.
            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                var openCmd = new CommandID(CommandSet, OpenChatCommandId);
                var cmd = new MenuCommand(OnOpenChatCommand, openCmd);
                commandService.AddCommand(cmd);
            }
        }

        private void OnOpenChatCommand(object sender, EventArgs e)
        {
            // Menu handlers are synchronous, so the async open runs on the joinable task factory;
            // FileAndForget reports faults under the given event name instead of leaving them
            // unobserved.
            JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await ShowChatAsync();
                }
                catch (Exception ex)
                {
                    await LogAsync($"Failed to open BrariBex chat: {ex.Message}");
                }
            }).FileAndForget("braribex/vs/openchat");
        }

        public async Task ShowChatAsync()
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(DisposalToken);
            // Id 0 with create: true returns the existing window or creates it, and only one can
            // exist because the window is registered with MultiInstances = false.
            var window = await ShowToolWindowAsync(typeof(ChatToolWindow), 0, create: true, cancellationToken: DisposalToken);
            if (window?.Frame == null)
            {
                throw new NotSupportedException("The BrariBex chat tool window could not be created.");
            }
            // Show returns an HRESULT; ThrowOnFailure turns a failing one into an exception, which
            // OnOpenChatCommand then logs.
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)window.Frame).Show());
        }

        public void RefreshSettings()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RefreshSettings));
            // The options are read outside the lock and only the reference swap is locked, so
            // readers never wait on reflection.
            var settings = ReadSettingsFromOptions();
            lock (_settingsGate)
            {
                _settings = settings;
            }
        }

        public BrariBexOptionsPage GetOptions()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetOptions));
            return (BrariBexOptionsPage)GetDialogPage(typeof(BrariBexOptionsPage));
        }

        private BrariBexSettings ReadSettingsFromOptions()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadSettingsFromOptions));
            try
            {
                var page = GetDialogPage(typeof(BrariBexOptionsPage));
                if (page == null) return BrariBexSettings.Defaults;

                var defaults = BrariBexSettings.Defaults;
                // Names are tried in order, and the first readable public string property with
                // non-blank text wins. On BrariBexOptionsPage only BaseUrl exists, so the earlier
                // names are skipped and its value is used.
                var backendUrl = GetStringProp(page, defaults.BackendUrl, "BackendUrl", "BackendUri", "ServerUrl", "BaseUrl");
                var username = GetStringProp(page, defaults.Username, "Username", "UserName");
                var pinnedKeyId = GetStringProp(page, defaults.PinnedKeyId, "PinnedKeyId", "PinnedKey");
                // For bools the first readable bool property wins even when it is false;
                // AllowUnsignedDev matches on the first name.
                var allowUnsignedDev = GetBoolProp(page, defaults.AllowUnsignedDev, "AllowUnsignedDev", "AllowUnsigned");
                var redactSecretsInLogs = GetBoolProp(page, defaults.RedactSecretsInLogs, "RedactSecretsInLogs", "RedactSecrets");

                return new BrariBexSettings(
                    NormalizeUrl(backendUrl),
                    username,
                    pinnedKeyId,
                    allowUnsignedDev,
                    redactSecretsInLogs);
            }
            catch (Exception)
            {
                // Any failure in reflection or in a getter falls back to defaults rather than
                // failing initialization.
                return BrariBexSettings.Defaults;
            }
        }

        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "http://localhost:7000";
            var trimmed = url.Trim();
            while (trimmed.Length > 0 && trimmed[trimmed.Length - 1] == '/')
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            return trimmed.Length == 0 ? "http://localhost:7000" : trimmed;
        }

        private static string GetStringProp(object target, string fallback, params string[] names)
        {
            foreach (var name in names)
            {
                var p = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                // Skips names that are missing, write-only or not string-typed, so an int or enum
                // property with a matching name is ignored.
                if (p == null || !p.CanRead || p.PropertyType != typeof(string)) continue;
                if (p.GetValue(target, null) is string s && !string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }
            return fallback;
        }

        private static bool GetBoolProp(object target, bool fallback, params string[] names)
        {
            foreach (var name in names)
            {
                var p = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (p == null || !p.CanRead || p.PropertyType != typeof(bool)) continue;
                var v = p.GetValue(target, null);
                if (v is bool b)
                    return b;
            }
            return fallback;
        }

        private async Task LogAsync(string message)
        {
            try
            {
                await JoinableTaskFactory.SwitchToMainThreadAsync(DisposalToken);
                if (await GetServiceAsync(typeof(SVsActivityLog)) is IVsActivityLog log)
                {
                    // A null message is logged as empty text.
                    log.LogEntry((uint)__ACTIVITYLOG_ENTRYTYPE.ALE_ERROR, "BrariBex.VisualStudio", message ?? string.Empty);
                }
            }
            catch
            {
                // Logging must not throw.
            }
        }
    }
}

// A plain stand-in of Visual Studio's shell (Microsoft.VisualStudio.Shell), for running the extension
// outside Visual Studio: only the members the extension calls, with the real names and signatures.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;

namespace Microsoft.VisualStudio
{
    public static class ErrorHandler
    {
        public static int ThrowOnFailure(int hr)
        {
            if (hr < 0) System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
            return hr;
        }
    }
}

namespace Microsoft.VisualStudio.Shell
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped in this stub, while Visual Studio reads registration
        /// attributes like this one to write the package's registration.
        /// </summary>
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(string resourceID, int version) { }
    }

    public enum VsDockStyle { none, MDI, Float, Linked, Tabbed, AlwaysFloat }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideToolWindowAttribute : Attribute
    {
        public ProvideToolWindowAttribute(Type toolType) { }
        public VsDockStyle Style { get; set; }
        public bool MultiInstances { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideOptionPageAttribute : Attribute
    {
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation) { }
    }

    public class ServiceProgressData { }

    public interface IAsyncServiceProvider
    {
        Task<object> GetServiceAsync(Type serviceType);
    }

    /// <summary>The main thread (STA, WinForms message loop) and the JoinableTaskFactory on it.</summary>
    public static class ThreadHelper
    {
        private static readonly Lazy<JoinableTaskContext> Context = new Lazy<JoinableTaskContext>(Start);
        private static JoinableTaskFactory _factory;
        private static Thread _main;

        public static JoinableTaskFactory JoinableTaskFactory => _factory ?? StartCollection().Item2;

        /// <summary>Tasks started through the factory from now on are joined to a new collection, which the
        /// host waits on until idle (stand-in only).</summary>
        public static Tuple<JoinableTaskCollection, JoinableTaskFactory> StartCollection()
        {
            var tasks = Context.Value.CreateCollection();
            _factory = Context.Value.CreateFactory(tasks);
            return Tuple.Create(tasks, _factory);
        }

        /// <summary>
        /// Visual Studio's ThreadHelper runs on the IDE's own UI thread, but this stub starts its
        /// own background STA thread with a WinForms message loop and blocks the first caller until
        /// that thread's JoinableTaskContext exists.
        /// </summary>
        private static JoinableTaskContext Start()
        {
            JoinableTaskContext context = null;
            var ready = new ManualResetEventSlim();
            _main = new Thread(() =>
            {
                var sync = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(sync);
                context = new JoinableTaskContext(Thread.CurrentThread, sync);
                ready.Set();
                Application.Run();
            }) { IsBackground = true, Name = "Main thread" };
            _main.SetApartmentState(ApartmentState.STA);
            _main.Start();
            ready.Wait();
            return context;
        }

        public static bool CheckAccess() => Thread.CurrentThread == _main;

        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            _ = Context.Value;
            if (!CheckAccess()) throw new COMException(callerMemberName + " must be called on the UI thread.", unchecked((int)0x8001010E));
        }
    }

    public static class VsTaskLibraryHelper
    {
        /// <summary>
        /// This stub only writes the fault to standard error, while Visual Studio posts it as a
        /// telemetry fault event under faultEventName.
        /// </summary>
        public static void FileAndForget(this JoinableTask joinableTask, string faultEventName, string faultDescription = null, Func<Exception, bool> faultFilter = null)
        {
            joinableTask.Task.ContinueWith(t =>
            {
                var e = t.Exception.InnerException;
                if (faultFilter == null || faultFilter(e)) Console.Error.WriteLine("fault " + faultEventName + ": " + (faultDescription ?? e.ToString()));
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
    }

    public abstract class Package : IServiceProvider
    {
        /// <summary>The shell's services, registered by the host.</summary>
        public static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
        private readonly Dictionary<Type, DialogPage> _pages = new Dictionary<Type, DialogPage>();

        public static object GetGlobalService(Type serviceType)
        {
            lock (Services) return Services.TryGetValue(serviceType, out var s) ? s : null;
        }

        protected virtual object GetService(Type serviceType) => GetGlobalService(serviceType);
        object IServiceProvider.GetService(Type serviceType) => GetService(serviceType);

        protected DialogPage GetDialogPage(Type dialogPageType)
        {
            if (!_pages.TryGetValue(dialogPageType, out var page))
            {
                page = (DialogPage)Activator.CreateInstance(dialogPageType);
                page.LoadSettingsFromStorage();
                _pages[dialogPageType] = page;
            }
            return page;
        }
    }

    public abstract class AsyncPackage : Package, IAsyncServiceProvider
    {
        private readonly CancellationTokenSource _disposal = new CancellationTokenSource();
        private readonly Dictionary<Type, ToolWindowPane> _windows = new Dictionary<Type, ToolWindowPane>();

        protected AsyncPackage() { JoinableTaskFactory = ThreadHelper.JoinableTaskFactory; }

        public JoinableTaskFactory JoinableTaskFactory { get; protected set; }
        protected CancellationToken DisposalToken => _disposal.Token;

        /// <summary>What the shell does to load the package: InitializeAsync, begun on a background thread.</summary>
        public Task LoadAsync() => JoinableTaskFactory.RunAsync(async () =>
        {
            await TaskScheduler.Default;
            await InitializeAsync(DisposalToken, new Progress<ServiceProgressData>());
        }).Task;

        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress) => Task.CompletedTask;

        public Task<object> GetServiceAsync(Type serviceType) => Task.FromResult(GetService(serviceType));

        public async Task<ToolWindowPane> ShowToolWindowAsync(Type toolWindowType, int id, bool create, CancellationToken cancellationToken)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (!_windows.TryGetValue(toolWindowType, out var pane))
            {
                if (!create) return null;
                pane = (ToolWindowPane)Activator.CreateInstance(toolWindowType);
                pane.Package = this;
                pane.Frame = new WindowFrame(pane);
                _windows[toolWindowType] = pane;
                pane.OnToolWindowCreated();
            }
            return pane;
        }
    }

    public class WindowPane : IDisposable
    {
        public virtual object Content { get; set; }
        protected virtual void Dispose(bool disposing) { }
        public void Dispose() { Dispose(true); }
    }

    public class ToolWindowPane : WindowPane
    {
        public string Caption { get; set; }
        public object Frame { get; set; }
        public object Package { get; set; }
        public virtual void OnToolWindowCreated() { }
    }

    internal sealed class WindowFrame : IVsWindowFrame
    {
        private readonly ToolWindowPane _pane;
        public WindowFrame(ToolWindowPane pane) { _pane = pane; }
        /// <summary>
        /// Nothing is displayed in this stub: Show writes the caption to standard error and reports
        /// success, while Visual Studio's frame shows the tool window.
        /// </summary>
        public int Show()
        {
            Console.Error.WriteLine("tool window shown: " + _pane.Caption);
            return 0;
        }
    }

    /// <summary>An options page: its public settable browsable properties are kept in a JSON file
    /// under LocalApplicationData (Visual Studio keeps them in its registry).</summary>
    public class DialogPage : Component
    {
        private string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VisualStudio.StandIn", "Options", GetType().FullName + ".json");

        private IEnumerable<PropertyDescriptor> Settings()
        {
            foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(this, new Attribute[] { BrowsableAttribute.Yes }))
                if (!p.IsReadOnly && p.ComponentType != typeof(Component)) yield return p;
        }

        public virtual void LoadSettingsFromStorage()
        {
            if (!File.Exists(StorePath)) return;
            var saved = JObject.Parse(File.ReadAllText(StorePath));
            foreach (var p in Settings())
                if (saved[p.Name] is JToken v) p.SetValue(this, v.ToObject(p.PropertyType));
        }

        public virtual void SaveSettingsToStorage()
        {
            var o = new JObject();
            foreach (var p in Settings()) o[p.Name] = p.GetValue(this) is object v ? JToken.FromObject(v) : JValue.CreateNull();
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, o.ToString());
        }
    }

    public class OleMenuCommandService : MenuCommandService
    {
        public OleMenuCommandService(IServiceProvider serviceProvider) : base(serviceProvider) { }
    }

    public static class VsShellUtilities
    {
        /// <summary>A plain WinForms message box on the main thread: 1 for OK, 2 for Cancel.</summary>
        public static int ShowMessageBox(IServiceProvider serviceProvider, string message, string title, OLEMSGICON icon, OLEMSGBUTTON msgButton, OLEMSGDEFBUTTON defaultButton)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The icon argument is ignored, and any button set other than OK/Cancel gets a single
            // OK button, while Visual Studio shows the requested icon and buttons, such as Yes/No,
            // with their own return values.
            using (var form = new Form { Text = title, Width = 460, Height = 220, StartPosition = FormStartPosition.CenterScreen })
            {
                var text = new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(12) };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                if (msgButton == OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL) buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                form.Controls.Add(text);
                form.Controls.Add(buttons);
                form.AcceptButton = defaultButton == OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND && msgButton == OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL ? cancel : ok;
                form.CancelButton = msgButton == OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL ? cancel : ok;
                return form.ShowDialog() == DialogResult.OK ? 1 : 2;
            }
        }
    }

    public sealed class ThemeResourceKey
    {
        /// <summary>
        /// The arguments are dropped, so this stub's key has no category, name or key type, while
        /// Visual Studio's ThemeResourceKey keeps them as properties.
        /// </summary>
        public ThemeResourceKey(Guid category, string name, ThemeResourceKeyType keyType) { }
    }

    public enum ThemeResourceKeyType { ForegroundColor, BackgroundColor, ForegroundBrush, BackgroundBrush }
}

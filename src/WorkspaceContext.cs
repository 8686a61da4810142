using System;
using System.IO;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public static class WorkspaceContext
    {
        /// <summary>
        /// Resolves a workspace snapshot. Every step is wrapped in try/catch and falls
        /// through null so a missing interface never surfaces to the webview payload.
        /// </summary>
        public static async Task<WorkspaceInfo> GetAsync(AsyncPackage pkg)
        {
            var info = new WorkspaceInfo { Root = null, ActiveFile = null, Selection = null };

            if (pkg == null) return info;

            // DTE is a COM object model and must be read on the main thread.
            await pkg.JoinableTaskFactory.SwitchToMainThreadAsync();

            // All EnvDTE reads happen on the main thread so marshalled COM calls
            // do not violate the single-threaded apartment.
            var dte = await GetServiceAsync<DTE2>(pkg, typeof(SDTE));

            string activeFile = null;
            string selection = null;
            string projectDir = null;

            if (dte != null)
            {
                Document doc = null;
                try { doc = dte.ActiveDocument; } catch { doc = null; }

                if (doc != null)
                {
                    try { activeFile = doc.FullName; } catch { activeFile = null; }

                    try
                    {
                        // The document exposes the current selection as a TextSelection
                        // object; .Text gives the selected string or "" for an empty caret.
                        var sel = doc.Selection as TextSelection;
                        var text = sel?.Text;
                        // A selection of only whitespace is reported as null, the same as no
                        // selection.
                        if (!string.IsNullOrWhiteSpace(text)) selection = text;
                    }
                    catch { /* TextSelection unavailable; leave selection=null */ }

                    try
                    {
                        var projectItem = doc.ProjectItem;
                        var project = projectItem?.ContainingProject;
                        var projectName = project?.FullName; // project file path
                        if (!string.IsNullOrEmpty(projectName))
                        {
                            // A miscellaneous-files project resolves to a file path (not a
                            // directory); take its parent folder instead of masking it as the root.
                            projectDir = Directory.Exists(projectName)
                                ? TrimSep(projectName)
                                : SafeDirName(projectName);
                        }
                    }
                    catch { /* project unavailable; leave projectDir=null */ }
                }
            }

            info.ActiveFile = activeFile;
            info.Selection = selection;

            // Root is resolved last, because its fallbacks use the project folder and active file
            // gathered above.
            info.Root = await ResolveRootAsync(pkg, dte, projectDir, activeFile);
            return info;
        }

        /// <summary>
        /// Root resolution order: solution dir (IVsSolution) → solution dir (DTE)
        /// → project dir → active file dir → null.
        /// </summary>
        private static async Task<string> ResolveRootAsync(
            AsyncPackage pkg, DTE2 dte, string projectDir, string activeFile)
        {
            await pkg.JoinableTaskFactory.SwitchToMainThreadAsync();

            var sol = await GetServiceAsync<IVsSolution>(pkg, typeof(SVsSolution));
            if (sol != null)
            {
                try
                {
                    var hr = sol.GetSolutionInfo(out var solDir, out var solFile, out _);
                    // hr 0 is S_OK; a solution folder that is missing on disk is skipped so the
                    // next source is tried.
                    if (hr == 0 && !string.IsNullOrEmpty(solDir) && Directory.Exists(solDir))
                        return TrimSep(solDir);
                }
                catch { /* fall through */ }
            }

            if (dte != null)
            {
                try
                {
                    var solution = dte.Solution as Solution; // IVsSolution above is the preferred source; DTE is a fallback
                    var full = solution?.FullName;
                    if (!string.IsNullOrEmpty(full))
                    {
                        var dir = SafeDirName(full);
                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                            return TrimSep(dir);
                    }
                }
                catch { /* fall through */ }
            }

            // Each fallback is accepted only if the folder exists on disk, so a stale path is
            // never returned.
            if (!string.IsNullOrEmpty(projectDir) && Directory.Exists(projectDir))
                return TrimSep(projectDir);

            if (!string.IsNullOrEmpty(activeFile))
            {
                var dir = SafeDirName(activeFile);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    return TrimSep(dir);
            }

            // No solution, project or active file gave an existing folder.
            return null;
        }

        /// <summary>
        /// Resolve a service: cheap async provider first; hard-switch to the UI thread and
        /// fall back to the sync global provider only if the async lookup somehow returned null
        /// (e.g. the package provider isn't wired up).
        /// </summary>
        private static async Task<T> GetServiceAsync<T>(AsyncPackage pkg, Type serviceType) where T : class
        {
            T svc = null;

            try
            {
                // AsyncPackage implements IAsyncServiceProvider, so this assignment always
                // compiles and succeeds for a non-null package.
                Microsoft.VisualStudio.Shell.IAsyncServiceProvider asyncProvider = pkg;
                if (asyncProvider != null)
                    svc = await asyncProvider.GetServiceAsync(serviceType) as T;
            }
            catch { svc = null; }

            if (svc == null)
            {
                // GetGlobalService can COM-marshal, so calling it with QueryInterface
                // must observe the main-thread apartment/proxy rules.
                await pkg.JoinableTaskFactory.SwitchToMainThreadAsync();
                // The global provider is used only when the async lookup returned null or threw;
                // it can still return null.
                svc = Package.GetGlobalService(serviceType) as T;
            }

            return svc;
        }

        private static string SafeDirName(string path)
        {
            // Path.GetDirectoryName throws on some malformed paths; that is turned into null.
            try { return TrimSep(Path.GetDirectoryName(path)); }
            catch { return null; }
        }

        private static string TrimSep(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Trailing separators are removed so "C:\src\" and "C:\src" compare equal; a bare root
            // such as "C:\" becomes "C:".
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>A message kind with its JSON payload.</summary>
    internal struct Announcement
    {
        public string Kind;
        public JToken Payload;
    }
}

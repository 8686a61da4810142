using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace BrariBex.VisualStudio
{
    public sealed partial class ChatController
    {
        // The executor's own path rule, so the file the person confirmed is the file that is written.
        private static string ResolvePath(string root, string path) => LocalToolExecutor.ResolvePath(root, path);

        /// <summary>The dialog label: the part under the root with `\`, else the full path, so a write outside the project shows where it lands.</summary>
        private static string RelativeTo(string root, string path)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return path;
            var r = root.TrimEnd('\\', '/');
            return path.Length > r.Length + 1 && path.StartsWith(r, StringComparison.OrdinalIgnoreCase) && (path[r.Length] == '\\' || path[r.Length] == '/')
                ? path.Substring(r.Length + 1).Replace('/', '\\') : path;
        }

        /// <summary>Opens VS's comparison window: the current file (or an empty one) against the proposed text.</summary>
        private async Task OpenDiffAsync(string path, string proposed, bool isNew)
        {
            var name = Path.GetFileName(path);
            var dir = Path.Combine(Path.GetTempPath(), "BrariBex", "diff", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "current"));
            var right = Path.Combine(dir, name);
            File.WriteAllText(right, proposed);
            var left = path;
            if (isNew) File.WriteAllText(left = Path.Combine(dir, "current", name), "");
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var options = __VSDIFFSERVICEOPTIONS.VSDIFFOPT_RightFileIsTemporary | (isNew ? __VSDIFFSERVICEOPTIONS.VSDIFFOPT_LeftFileIsTemporary : 0);
            if (await _pkg.GetServiceAsync(typeof(SVsDifferenceService)) is IVsDifferenceService diff)
                diff.OpenComparisonWindow2(left, right, name + " (proposed)", path, isNew ? "(new file)" : path, name + " (proposed)", null, null, (uint)options);
        }

        /// <summary>`git status --porcelain` in the folder, clipped; null when git or the repository is missing. Never throws.</summary>
        private static async Task<string> GitPorcelainAsync(string dir)
        {
            try
            {
                using (var cts = new CancellationTokenSource(10000))
                {
                    var r = await LocalToolExecutor.RunProcessAsync("git", "status --porcelain", dir, null, cts.Token);
                    if (r.Item1 != 0) return null;
                    var text = r.Item2.Trim();
                    return text.Length > 1500 ? text.Substring(0, 1500) + "\n…" : text;
                }
            }
            catch { return null; }
        }
    }
}

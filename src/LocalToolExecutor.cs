/*
 * Carries out the agent's machine tools by name: ExecuteAsync dispatches each call on the thread
 * pool to a file, patch, shell or git helper and turns any non-cancellation error into an
 * unsuccessful result. File paths go through ResolvePath, the rule the confirmation dialogs also
 * use, and commands run in the workspace root or, without one, the process's current folder.
 * External programs all go through RunProcessAsync, which captures both output streams and kills
 * the process tree on cancellation. Long outputs are clipped before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// Runs the agent's machine tools on this machine; relative paths and commands start from the workspace root.
    /// Every failure comes back as an unsuccessful <see cref="ToolResult"/>; only a cancellation ends it with an exception.
    /// </summary>
    internal sealed class LocalToolExecutor
    {
        /// <summary>
        /// Seven names, the same seven the switch in ExecuteAsync handles.
        /// </summary>
        public static readonly IReadOnlyList<string> MachineTools = new[]
            { "read_file", "write_file", "list_dir", "apply_patch", "run_shell", "run_tests", "git_commit" };

        /// <summary>
        /// Past this many characters, Clip keeps only the head and tail.
        /// </summary>
        private const int MaxObservation = 32000;
        private readonly string _root;

        public LocalToolExecutor(string root) { _root = root; }

        /// <summary>
        /// Passing ct to Task.Run means a token already canceled cancels the task before any tool
        /// starts.
        /// </summary>
        public Task<ToolResult> ExecuteAsync(string name, JObject args, CancellationToken ct)
            => Task.Run(async () =>
            {
                try
                {
                    switch (name)
                    {
                        case "read_file": return ReadFile(PathArg(args));
                        case "write_file": return WriteFile(PathArg(args), (string)args["content"] ?? throw new ArgumentException("content is required"));
                        // Without a path, the root is listed; Root fails when no workspace is
                        // open.
                        case "list_dir": return ListDir(args?["path"] == null ? Root() : PathArg(args));
                        case "apply_patch": return ApplyPatch(PathArg(args), (string)args["patch"] ?? throw new ArgumentException("patch is required"));
                        case "run_shell": return Ran(await ShellAsync((string)args?["command"] ?? throw new ArgumentException("command is required"), ct));
                        // An explicit command wins; otherwise DetectTests guesses one from the
                        // folder.
                        case "run_tests": return Ran(await ShellAsync((string)args?["command"] ?? DetectTests() ?? throw new ArgumentException("no test command found — pass one"), ct));
                        // add_all defaults to true; only a JSON boolean false turns it off, so the
                        // string "false" still stages everything.
                        case "git_commit": return await CommitAsync((string)args?["message"] ?? throw new ArgumentException("message is required"),
                            !(args["add_all"]?.Type == JTokenType.Boolean && !(bool)args["add_all"]), ct);
                        // An unknown name is a failed result, not an exception.
                        default: return new ToolResult("unknown tool " + name, false);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { return new ToolResult(name + " failed: " + ex.Message, false); }
            }, ct);

        /// <summary>
        /// The path rule shared with the confirmation dialogs: `/` and `\` both separate; an absolute path is
        /// made full; a relative one is taken under the root, and returned unchanged without one. Never throws.
        /// </summary>
        public static string ResolvePath(string root, string path)
        {
            // Null or empty is returned unchanged so PathArg can report it as missing.
            if (string.IsNullOrEmpty(path)) return path;
            try
            {
                // Both separators become the platform's own: with root C:\w, "src/a.cs" resolves
                // to C:\w\src\a.cs, and "../x" collapses to C:\x.
                var p = path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(p)) return Path.GetFullPath(p);
                // Without a root a relative path stays relative, which PathArg then rejects.
                return string.IsNullOrEmpty(root) ? path : Path.GetFullPath(Path.Combine(root, p));
            }
            catch { return path; }
        }

        private string Root() => !string.IsNullOrEmpty(_root) ? _root : throw new ArgumentException("no workspace is open — use an absolute path");

        private string PathArg(JObject args)
        {
            var p = ResolvePath(_root, (string)args?["path"]);
            if (string.IsNullOrEmpty(p)) throw new ArgumentException("path is required");
            // Only a rooted result is usable; a relative one means no workspace could anchor it.
            return Path.IsPathRooted(p) ? p : throw new ArgumentException("no workspace is open — use an absolute path");
        }

        private static ToolResult ReadFile(string path)
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            // A NUL character is taken as the sign of a binary file.
            if (text.IndexOf('\0') >= 0) return new ToolResult("read_file: " + path + " is a binary file", false);
            return new ToolResult(Clip(text), true);
        }

        private static ToolResult WriteFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Overwrites the file whole, as UTF-8 without a byte-order mark; the reported length
            // counts characters, not bytes.
            File.WriteAllText(path, content, new UTF8Encoding(false));
            return new ToolResult("Wrote " + content.Length + " characters to " + path, true);
        }

        private static ToolResult ListDir(string path)
        {
            if (!Directory.Exists(path)) return new ToolResult("list_dir: no such folder " + path, false);
            // Folders get a trailing separator, then folders and files are sorted together
            // ignoring case, so "A.txt" comes before "b/".
            var entries = Directory.GetDirectories(path).Select(d => Path.GetFileName(d) + Path.DirectorySeparatorChar)
                .Concat(Directory.GetFiles(path).Select(Path.GetFileName))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            return new ToolResult(Clip(string.Join("\n", entries)), true);
        }

        /// <summary>
        /// Captures only the old-file start line; both counts are ignored and hunks are matched by
        /// content.
        /// </summary>
        private static readonly Regex HunkHead = new Regex(@"^@@ -(\d+)(?:,\d+)? \+\d+(?:,\d+)? @@");

        /// <summary>Applies a unified diff's hunks in order; a hunk that does not match leaves the file untouched.</summary>
        private static ToolResult ApplyPatch(string path, string patch)
        {
            // A missing file is treated as empty, so a patch of only added lines creates it.
            string text = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
            // Any CRLF in the file makes CRLF the line ending used when writing back.
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            // An empty file counts as ending with a newline.
            bool endsNl = text.Length == 0 || text.EndsWith("\n");
            // Trailing newlines are dropped before splitting so the split gives no empty last
            // line.
            var lines = text.Length == 0 ? new List<string>() : text.TrimEnd('\n').Replace("\r\n", "\n").Split('\n').ToList();
            var patchLines = patch.Replace("\r\n", "\n").Split('\n');
            int at = 0, hunks = 0;
            for (int i = 0; i < patchLines.Length; i++)
            {
                var head = HunkHead.Match(patchLines[i]);
                // Lines outside a hunk, such as file headers, are skipped.
                if (!head.Success) continue;
                var old = new List<string>(); var neu = new List<string>();
                // A hunk body runs up to the next line starting with "@@".
                for (i++; i < patchLines.Length && !patchLines[i].StartsWith("@@"); i++)
                {
                    var l = patchLines[i];
                    // "-" lines belong only to the old text, "+" only to the new, " " to both; a
                    // blank line counts as empty context except as the patch's last line, and
                    // other lines are ignored.
                    if (l.StartsWith("-")) old.Add(l.Substring(1));
                    else if (l.StartsWith("+")) neu.Add(l.Substring(1));
                    else if (l.StartsWith(" ")) { old.Add(l.Substring(1)); neu.Add(l.Substring(1)); }
                    else if (l.Length == 0 && i < patchLines.Length - 1) { old.Add(""); neu.Add(""); }
                }
                // Steps back so the outer loop's increment lands on the next hunk header.
                i--;
                hunks++;
                // The header's 1-based line becomes a 0-based index, never before the end of the
                // previous hunk.
                int want = Math.Max(at, int.Parse(head.Groups[1].Value) - 1);
                // Tries every start from at to the last place old still fits, nearest to want
                // first: with 20 lines, a 3-line old text and at 0, starts 0 to 17 are tried, and
                // an exact match at 11 for want 9 is found before one at 14.
                int pos = Enumerable.Range(at, Math.Max(0, lines.Count - old.Count - at + 1))
                    .OrderBy(p => Math.Abs(p - want)).Cast<int?>()
                    .FirstOrDefault(p => lines.Skip(p.Value).Take(old.Count).SequenceEqual(old)) ?? -1;
                // Lines are edited only in memory, so returning here leaves the file as it was.
                if (pos < 0) return new ToolResult("apply_patch: hunk " + hunks + " does not apply to " + path + " — nothing was written", false);
                lines.RemoveRange(pos, old.Count);
                lines.InsertRange(pos, neu);
                // The next hunk is searched only after this hunk's new text.
                at = pos + neu.Count;
            }
            if (hunks == 0) return new ToolResult("apply_patch: the patch holds no hunks — nothing was written", false);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Rejoined with the file's own line ending, with a final one only if the original had
            // it and lines remain.
            File.WriteAllText(path, string.Join(nl, lines) + (endsNl && lines.Count > 0 ? nl : ""), new UTF8Encoding(false));
            return new ToolResult("Applied " + hunks + " hunk(s) to " + path, true);
        }

        /// <summary>
        /// Looks only at the top level of the folder: a .sln or .csproj picks dotnet test, else
        /// package.json picks npm test, else null.
        /// </summary>
        private string DetectTests()
        {
            var dir = !string.IsNullOrEmpty(_root) ? _root : Directory.GetCurrentDirectory();
            if (Directory.EnumerateFiles(dir, "*.sln").Any() || Directory.EnumerateFiles(dir, "*.csproj").Any()) return "dotnet test";
            return File.Exists(Path.Combine(dir, "package.json")) ? "npm test" : null;
        }

        /// <summary>
        /// cmd's /s strips the outer quotes, and /d skips any AutoRun command; for sh, each quote
        /// becomes '\'' so "it's" runs as 'it'\''s'.
        /// </summary>
        private Task<(int, string)> ShellAsync(string command, CancellationToken ct)
            => Environment.OSVersion.Platform == PlatformID.Win32NT
                ? RunProcessAsync("cmd.exe", "/d /s /c \"" + command + "\"", WorkDir(), null, ct)
                : RunProcessAsync("/bin/sh", "-c '" + command.Replace("'", "'\\''") + "'", WorkDir(), null, ct);

        private async Task<ToolResult> CommitAsync(string message, bool addAll, CancellationToken ct)
        {
            // A failed git add returns its output and no commit is tried.
            if (addAll)
            {
                var add = await RunProcessAsync("git", "add -A", WorkDir(), null, ct);
                if (add.Item1 != 0) return Ran(add);
            }
            // The message goes in on stdin, so no quoting rule can alter it.
            return Ran(await RunProcessAsync("git", "commit -F -", WorkDir(), message, ct));
        }

        private string WorkDir() => !string.IsNullOrEmpty(_root) ? _root : Directory.GetCurrentDirectory();

        /// <summary>
        /// Success means exit code 0; the code heads the clipped output.
        /// </summary>
        private static ToolResult Ran((int exit, string output) r)
            => new ToolResult(Clip("exit code " + r.exit + "\n" + r.output), r.exit == 0);

        /// <summary>Runs a program with no window, stdout and stderr captured; a cancellation kills it and what it started.</summary>
        internal static async Task<(int, string)> RunProcessAsync(string file, string arguments, string dir, string stdin, CancellationToken ct)
        {
            var psi = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            using (var p = Process.Start(psi))
            {
                if (stdin != null) await p.StandardInput.WriteAsync(stdin).ConfigureAwait(false);
                // Stdin is always closed, so a program waiting on input sees end of input instead
                // of hanging.
                p.StandardInput.Close();
                // Both streams are drained at once so neither pipe can fill and stall the program.
                var output = Task.WhenAll(p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync());
                // A cancellation does not wait for the pipes, which the killed shell's orphans may hold open.
                await Task.WhenAny(output, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
                if (ct.IsCancellationRequested) Kill(p);
                ct.ThrowIfCancellationRequested();
                // Without a cancellation, both reads have ended by this point.
                var texts = await output.ConfigureAwait(false);
                // Waits for exit so ExitCode can be read.
                p.WaitForExit();
                // Stdout then stderr, joined whole rather than interleaved.
                return (p.ExitCode, (texts[0] + texts[1]).TrimEnd());
            }
        }

        /// <summary>
        /// Errors are ignored, since the process may already be gone.
        /// </summary>
        private static void Kill(Process p)
        {
            try
            {
                if (p.HasExited) return;
                // On Windows taskkill /t ends the whole tree started under the process.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    Process.Start(new ProcessStartInfo("taskkill", "/pid " + p.Id + " /t /f") { UseShellExecute = false, CreateNoWindow = true });
                else
                {
                    // The shell's children first, while they are still known as its children.
                    Process.Start(new ProcessStartInfo("pkill", "-KILL -P " + p.Id) { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit();
                    p.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// Only text over 32000 characters is cut: 50000 characters keep the first 20000 and the
        /// last 12000 around a marker.
        /// </summary>
        private static string Clip(string s)
            => s.Length <= MaxObservation ? s : s.Substring(0, 20000) + "\n[…truncated…]\n" + s.Substring(s.Length - 12000);
    }
}

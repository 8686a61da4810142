using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrariBex.VisualStudio
{
    // ══════════════════════════════════════════════════════════════════════
    // ChatController — attachments picked in the panel: text files inlined
    // into the prompt, documents uploaded (and removed), file references,
    // images. Each picked file gets its own reply in the chat it was picked
    // for; a failure reaches the panel as an error through Handle.
    // ══════════════════════════════════════════════════════════════════════
    public sealed partial class ChatController
    {
        private async Task AddFileAsync()
        {
            var conv = _convId;
            foreach (var file in await PickFilesAsync("Text and source files|*.txt;*.md;*.json;*.xml;*.csv;*.log;*.cs;*.vb;*.fs;*.cpp;*.c;*.h;*.hpp;*.py;*.js;*.ts;*.html;*.css;*.sql;*.yaml;*.yml;*.ps1;*.sh|All files|*.*"))
            {
                var bytes = File.ReadAllBytes(file);
                var name = Path.GetFileName(file);
                if (Array.IndexOf(bytes, (byte)0) >= 0) { PostTo(conv, new { type = "error", message = name + " is not a text file — attach it as a document instead." }); continue; }
                string text;
                using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true)) text = await reader.ReadToEndAsync();
                PostTo(conv, new { type = "fileAdded", name, text });
            }
        }

        private async Task PickDocAsync()
        {
            var conv = _convId;
            var token = TokenStore.Get();
            if (string.IsNullOrEmpty(token)) { Post(new { type = "error", message = "Not signed in — run \"BrariBex: Sign In\"." }); return; }
            var client = _client;
            foreach (var file in await PickFilesAsync("Documents|*.pdf;*.docx;*.xlsx;*.pptx;*.csv;*.txt;*.md|All files|*.*"))
            {
                var name = Path.GetFileName(file);
                client.SetToken(token);
                var up = await client.UploadFileAsync(File.ReadAllBytes(file), name, conv);
                // The panel sends all three back unchanged to remove the document.
                PostTo(conv, new { type = "docAdded", sid = Str(up["sid"]) ?? conv, name = Str(up["name"]) ?? name, account = DocOwner(token, client.BaseUrl) });
            }
        }

        // The panel puts @path into the composer, which RunLoopAsync reads up to a space or @.
        private async Task PickRefAsync()
        {
            var conv = _convId;
            var root = (await SafeWorkspaceAsync())?.Root;
            foreach (var file in await PickFilesAsync("All files|*.*"))
            {
                var path = RelativeTo(root, file).Replace('\\', '/');
                if (Regex.IsMatch(path, @"[\s@]")) PostTo(conv, new { type = "error", message = path + " has a space or @ in its path, so it cannot be referenced — use Attach File instead." });
                else PostTo(conv, new { type = "refPicked", path });
            }
        }

        private async Task PickImageAsync()
        {
            var conv = _convId;
            foreach (var file in await PickFilesAsync("Images|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp"))
            {
                var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                PostTo(conv, new { type = "imageAdded", name = Path.GetFileName(file), image = "data:image/" + (ext == "jpg" ? "jpeg" : ext) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(file)) });
            }
        }

        // Only the account and server a document was added under may remove it: anything else
        // would act under another account's token, so nothing is called.
        private async Task DeleteDocAsync(string sid, string name, string account)
        {
            var token = TokenStore.Get();
            if (sid.Length == 0 || name.Length == 0 || account != DocOwner(token, _client.BaseUrl))
            {
                Post(new { type = "docDeleted", sid, name, ok = false, message = "This document was added under another account or server, so it was not removed there." });
                return;
            }
            _client.SetToken(token);
            bool ok;
            string message = null;
            try
            {
                var (deleted, status, detail) = await _client.DeleteArtifactAsync(sid, name);
                ok = deleted || status == 404;
                if (!ok) message = string.IsNullOrEmpty(detail) ? "HTTP " + status : detail;
            }
            catch (Exception e) { ok = false; message = e.Message; }
            Post(new { type = "docDeleted", sid, name, ok, message });
        }
    }
}

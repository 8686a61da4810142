using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BrariBex.VisualStudio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariBex.Tests
{
    // Sign-in, history, models, attachments, dictation, documents, governance and the approval mode, and the rules
    // the store, sign-in and documents rest on.
    public class PackageTests
    {
        private static T Call<T>(string name, params object[] args)
            => (T)typeof(ChatController).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        private static T Field<T>(ChatController c, string name)
            => (T)typeof(ChatController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);

        private static string B64Url(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string Jwt(object payload) => B64Url("{\"alg\":\"HS256\"}") + "." + B64Url(JsonConvert.SerializeObject(payload)) + ".sig";

        private static void Until(Func<bool> done, string what, int ms = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(what);
                Thread.Sleep(100);
            }
        }

        // Picks the index-th row of the open list dialog and presses OK.
        private static string Pick(int index)
        {
            var form = Chat.Dialog();
            return Chat.OnMain(() =>
            {
                var list = form.Controls.OfType<ListBox>().Single();
                list.SelectedIndex = index;
                ((Button)form.AcceptButton).PerformClick();
                return (string)list.SelectedItem;
            });
        }

        // Sign in with URL, directory, user, password and second factor; a token near expiry is renewed on
        // the next send; an expired token signs out.
        [Fact]
        public void SignInRenewAndExpire()
        {
            using (var b = new Backend(("STANDIN_TOKEN_TTL_S", "3600")))
            using (var chat = new Chat(b.Url))
            {
                Assert.False((bool)chat.Ready()["signedIn"]);
                chat.Send(new { type = "login" });
                Assert.Contains("server URL", Chat.Answer(b.Url));
                Assert.Contains("Choose how to sign in", Chat.Answer("Corp directory"));
                Assert.Contains("Directory (AD) username", Chat.Answer("bob"));
                Assert.Contains("Password for bob", Chat.Answer("bob"));
                Assert.Contains("authenticator", Chat.Answer("123456"));
                Assert.Contains("signed in as bob @ " + b.Url, Chat.Answer());
                var state = chat.WaitFor("state", s => (bool)s["signedIn"]);
                Assert.Equal(("user", false), ((string)state["role"], (bool)state["isAdmin"]));
                var first = TokenStore.Get();
                Assert.Equal("bob", ChatController.AccountOf(first));

                // An hour left is inside the two-hour window: the next send renews it, for the same account.
                chat.Send(new { type = "send", text = "hello" });
                Until(() => TokenStore.Get() != first, "the token was not renewed");
                Assert.Equal("bob", ChatController.AccountOf(TokenStore.Get()));
                chat.WaitIdle();

                TokenStore.Set(Jwt(new { sub = "bob", user_id = "bob", exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5 }));
                Assert.False((bool)chat.Ready()["signedIn"]);
                Assert.Null(TokenStore.Get());
            }
        }

        // History opens, renames and deletes stored chats; new chat; the store is per account; a damaged
        // store is set aside with a notice.
        [Fact]
        public void HistoryOpenRenameDeleteAndDamage()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                var path = Path.Combine(Fixture.Store, "conversations", Field<string>(chat.Controller, "_storeKey") + ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Func<string, object> conv = id => new { id, title = "Chat " + id, updatedAt = 1700000000000, turns = new[] { new { role = "user", text = "q " + id }, new { role = "assistant", text = "a " + id } } };
                File.WriteAllText(path, JsonConvert.SerializeObject(new[] { conv("one"), conv("two") }));
                Func<JArray> stored = () => JArray.Parse(File.ReadAllText(path));

                chat.Send(new { type = "history" });
                Assert.StartsWith("Chat two", Pick(1));
                Chat.Answer("Open");
                Assert.Equal("q two", (string)chat.WaitFor("restore")["turns"][0]["text"]);

                // The chat on screen is saved first, so it leads the list from now on.
                chat.Send(new { type = "history" });
                Assert.StartsWith("Chat two", Pick(0));
                Chat.Answer("Rename…");
                Assert.Contains("Conversation name", Chat.Answer("Plans"));
                Assert.Contains("renamed to “Plans”", Chat.Answer());
                Assert.Equal(("Plans", true), ((string)stored()[0]["title"], (bool)stored()[0]["named"]));

                // Deleting the chat on screen starts a new one.
                chat.Send(new { type = "history" });
                Assert.StartsWith("Plans", Pick(0));
                Chat.Answer("Delete");
                Assert.Contains("conversation deleted", Chat.Answer());
                chat.WaitFor("clear");
                Assert.Equal(new[] { "one" }, stored().Select(c => (string)c["id"]));
                chat.Send(new { type = "newSession" });
                chat.WaitFor("clear");
                chat.WaitIdle();

                // Another account has a store of its own.
                chat.SignIn("admin");
                Assert.NotEqual(path, Path.Combine(Fixture.Store, "conversations", Field<string>(chat.Controller, "_storeKey") + ".json"));
                chat.Send(new { type = "history" });
                Assert.Contains("no saved conversations yet", Chat.Answer());

                chat.SignIn();
                chat.Send(new { type = "newSession" });
                chat.WaitIdle();
                File.WriteAllText(path, "[{\"id\":");
                chat.Send(new { type = "history" });
                Assert.Contains("could not be read", Chat.Answer());
                var notice = (string)chat.WaitFor("notice", n => ((string)n["text"]).Contains("salvaged"))["text"];
                var kept = Directory.GetFiles(Path.Combine(Fixture.Store, "conversations", "salvaged")).Single();
                Assert.Contains(kept, notice);
                Assert.Equal("[{\"id\":", File.ReadAllText(kept));
            }
        }

        // List, switch to a model and back to the server default, refresh, activity; a pinned model that is
        // gone is reset with a notice.
        [Fact]
        public void ModelsSwitchRefreshAndActivity()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                chat.Send(new { type = "refreshModels" });
                var models = chat.WaitFor("models", m => (string)m["selected"] == "__default__");
                Assert.Equal(new[] { "standin-small", "standin-large" }, models["models"].Select(m => (string)m["name"]));

                chat.Send(new { type = "switchModel", name = "standin-large" });
                chat.WaitFor("notice", n => (string)n["text"] == "✓ Model → standin-large");
                chat.Send(new { type = "refreshModels" });
                chat.WaitFor("models", m => (string)m["selected"] == "standin-large");
                chat.Send(new { type = "switchModel", name = "__default__" });
                chat.WaitFor("notice", n => (string)n["text"] == "✓ Model → default (server)");

                chat.Send(new { type = "modelActivity" });
                var activity = chat.WaitFor("modelActivity");
                Assert.Equal(JTokenType.Boolean, activity["processing"].Type);
                Assert.Equal(2, ((JArray)activity["models"]).Count);

                // Back on the default, the pinned model is read again from the prefs.
                Call<object>("SetPref", "model", "retired/old-model");
                chat.Send(new { type = "refreshModels" });
                chat.WaitFor("notice", n => (string)n["text"] == "Model \"old-model\" is no longer available — using the server default.");
                chat.WaitFor("models", m => (string)m["selected"] == "__default__");
                Assert.Equal("", Call<string>("GetPref", "model"));
            }
        }

        // Attach a text file, upload and remove a document, insert a file reference, attach an image.
        [Fact]
        public void AttachFileDocumentReferenceImage()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                var sub = Directory.CreateDirectory(Path.Combine(chat.Solution, "src")).FullName;
                var notes = Path.Combine(sub, "notes.md");
                File.WriteAllText(notes, "first line\nsecond", new UTF8Encoding(true));

                chat.Send(new { type = "addFile" });
                Chat.Answer(notes);
                var file = chat.WaitFor("fileAdded");
                Assert.Equal(("notes.md", "first line\nsecond"), ((string)file["name"], (string)file["text"]));

                chat.Send(new { type = "pickDoc" });
                Chat.Answer(notes);
                var doc = chat.WaitFor("docAdded");
                Assert.Equal(("notes.md", "alice@" + Backend.Shared.Url), ((string)doc["name"], (string)doc["account"]));
                chat.Send(new { type = "deleteDoc", sid = doc["sid"], name = doc["name"], account = "bob@" + Backend.Shared.Url });
                Assert.False((bool)chat.WaitFor("docDeleted")["ok"]);
                chat.Send(new { type = "deleteDoc", sid = doc["sid"], name = doc["name"], account = doc["account"] });
                Assert.True((bool)chat.WaitFor("docDeleted")["ok"]);

                chat.Send(new { type = "pickRef" });
                Chat.Answer(notes);
                Assert.Equal("src/notes.md", (string)chat.WaitFor("refPicked")["path"]);

                // (Outside the folder the picker lists: Mono's picker can hang making thumbnails of images there.)
                var png = Path.Combine(Fixture.NewFolder(), "dot.png");
                File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
                chat.Send(new { type = "pickImage" });
                Chat.Answer(png);
                Assert.Equal("data:image/png;base64,iVBORwECAw==", (string)chat.WaitFor("imageAdded")["image"]);
            }
        }

        // Dictation with an id (language passed on) and a plain transcription without one; over 25 MB is refused.
        [Fact]
        public void Dictation()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                var wav = new MemoryStream();
                using (var w = new BinaryWriter(wav))
                {
                    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 8000); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data")); w.Write(8000); w.Write(new byte[8000]);
                }
                chat.Send(new { type = "transcribe", id = "d1", audio = Convert.ToBase64String(wav.ToArray()), mime = "audio/wav", language = "en" });
                Assert.Equal("(wav: 0.50 s, 8000 Hz, 1 ch) [en]", (string)chat.WaitFor("transcribed", t => (string)t["id"] == "d1")["text"]);
                chat.Send(new { type = "transcribe", audio = Convert.ToBase64String(new byte[10]) });
                Assert.Equal("(audio/webm: 10 bytes)", (string)chat.WaitFor("transcribed")["text"]);
                chat.Send(new { type = "transcribe", id = "big", audio = Convert.ToBase64String(new byte[25 * 1024 * 1024 + 1]) });
                Assert.Equal("audio too large (max 25MB)", (string)chat.WaitFor("transcribed", t => (string)t["id"] == "big")["error"]);
            }
        }

        // A document the agent made is downloaded into the solution folder once; an expired link says so.
        [Fact]
        public void OpenDocument()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                var up = new BackendClient(Backend.Shared.Url, TokenStore.Get()).UploadFileAsync(Encoding.UTF8.GetBytes("quarterly"), "report.txt", "s-" + Guid.NewGuid().ToString("N")).Result;
                var dest = Path.Combine(chat.Solution, "report.txt");
                chat.Send(new { type = "openDocument", href = "https://elsewhere.example" + (string)up["href"], name = "Report" });
                chat.WaitIdle();
                Assert.Equal("quarterly", File.ReadAllText(dest));
                File.WriteAllText(dest, "edited here");
                chat.Send(new { type = "openDocument", href = (string)up["href"], name = "Report" });
                chat.WaitIdle();
                Assert.Equal("edited here", File.ReadAllText(dest));

                chat.Send(new { type = "openDocument", href = "/api/artifacts/s-none/gone.txt", name = "gone.txt" });
                Assert.Contains("the download link has expired", (string)chat.WaitFor("error", e => ((string)e["message"]).Contains("gone.txt"))["message"]);
            }
        }

        // The features are read; endpoint control on (admin) sends an endpoint scan, off (alice) sends none.
        [Fact]
        public void GovernanceFollowsEndpointControl()
        {
            using (var b = new Backend())
            {
                using (var chat = new Chat(b.Url))
                {
                    chat.Ready();
                    chat.SignIn();
                    Assert.False((bool)chat.WaitFor("features")["features"]["endpoint_control"]);
                    chat.WaitIdle();
                    Thread.Sleep(1000);
                    Assert.Empty(b.Log()["endpoint_reports"]);
                }
                using (var chat = new Chat(b.Url))
                {
                    chat.Ready();
                    chat.SignIn("admin");
                    Assert.True((bool)chat.WaitFor("features")["features"]["endpoint_control"]);
                    Until(() => b.Log()["endpoint_reports"].Any(), "no endpoint report");
                    var report = b.Log()["endpoint_reports"].Single();
                    Assert.Equal(("admin", "vs", Environment.MachineName, "1.7.231"),
                        ((string)report["user"], (string)report["body"]["client"], (string)report["body"]["machine"], (string)report["body"]["extension_version"]));
                }
            }
        }

        // The approval mode chosen in the panel is what `state` says and what the next send runs under.
        [Fact]
        public void ApprovalModeChosenInPanel()
        {
            using (var chat = new Chat())
            {
                chat.Ready();
                chat.SignIn();
                chat.Send(new { type = "setApprovalMode", mode = " Auto " });
                chat.WaitIdle();
                chat.Send(new { type = "setApprovalMode", mode = "sometimes" });
                chat.WaitIdle();
                chat.Skip();
                Assert.Equal("auto", (string)chat.Ready()["approvalMode"]);
                chat.Send(new { type = "send", text = "write auto.txt :: written" });
                chat.WaitFor("done");
                Assert.Equal("written", File.ReadAllText(Path.Combine(chat.Solution, "auto.txt")));

                chat.Send(new { type = "setApprovalMode", mode = "ask" });
                chat.WaitIdle();
                chat.Skip();
                Assert.Equal("ask", (string)chat.Ready()["approvalMode"]);
                chat.Send(new { type = "send", text = "write ask.txt :: asked" });
                Assert.Contains("ask.txt", Chat.Cancel());
                chat.WaitFor("done");
                Assert.False(File.Exists(Path.Combine(chat.Solution, "ask.txt")));
            }
        }

        [Theory]
        [InlineData("", "e3b0c44298fc1c149afbf4c8996fb924")]
        [InlineData("abc", "ba7816bf8f01cfea414140de5dae2223")]
        [InlineData("alice\nhttp://x\nglobal", "bc89ad11c31955a5c2df1c9c39c9593b")]
        public void HashKeyIsShortLowercaseSha256(string input, string key) => Assert.Equal(key, ChatController.HashKey(input));

        [Fact]
        public void StoreKeyIsPerAccountServerAndSolution()
        {
            var key = ChatController.ConversationStoreKey("alice", " http://X:7000/ ", "C:\\src\\app");
            Assert.Equal(key, ChatController.ConversationStoreKey("alice", "http://x:7000", "C:\\src\\app"));
            Assert.Equal(4, new[] { key, ChatController.ConversationStoreKey("bob", "http://x:7000", "C:\\src\\app"),
                ChatController.ConversationStoreKey("alice", "http://y:7000", "C:\\src\\app"),
                ChatController.ConversationStoreKey("alice", "http://x:7000", "C:\\src\\other") }.Distinct().Count());
            Assert.Null(ChatController.ConversationStoreKey(null, "http://x:7000", "C:\\src\\app"));
        }

        [Theory]
        [InlineData("{\"exp\":1700000000}", 1700000000000L)]
        [InlineData("{\"exp\":1700000000.25}", 1700000000250L)]
        [InlineData("{\"sub\":\"a\"}", 0L)]
        [InlineData("{\"exp\":\"soon\"}", 0L)]
        [InlineData("not json", 0L)]
        [InlineData(null, 0L)]
        public void TokenExpiryIsReadFromThePayload(string payload, long expMs)
            => Assert.Equal(expMs, Call<long>("TokenExpMs", payload == null ? "no-dots" : "h." + B64Url(payload) + ".s"));

        [Fact]
        public void PrefsTellNeverSetFromEmpty()
        {
            Fixture.ResetStore();
            Assert.Null(Call<string>("GetPref", "lastDomain"));
            Call<object>("SetPref", "lastDomain", "");
            Call<object>("SetPref", "legacyConversationsOwner", null);
            Assert.Equal(("", ""), (Call<string>("GetPref", "lastDomain"), Call<string>("GetPref", "legacyConversationsOwner")));
            // A damaged file reads as empty, and the next write starts it afresh.
            File.WriteAllText(Path.Combine(Fixture.Store, "prefs.json"), "{\"lastDomain\":");
            Assert.Null(Call<string>("GetPref", "lastDomain"));
            Call<object>("SetPref", "role", "admin");
            Assert.Equal("admin", Call<string>("GetPref", "role"));
        }

        [Theory]
        [InlineData("/api/artifacts/s1/report.pdf", "Q3 summary.docx", "Q3 summary.docx")]
        [InlineData("/api/artifacts/s1/report.pdf?dl=1#top", "Q3 summary", "report.pdf")]
        [InlineData("/api/artifacts/s1/my%20notes.txt", "", "my notes.txt")]
        [InlineData("/api/artifacts/s1/raw", "a/b\\Plan: v2?.md", "Plan v2.md")]
        [InlineData("/api/artifacts/s1/", "...", "document")]
        [InlineData("/api/artifacts/s1/data", "label", "data")]
        [InlineData("/api/artifacts/s1/", "notes. ", "notes")]
        public void ArtifactFileNameIsSafe(string href, string label, string name) => Assert.Equal(name, ChatController.ArtifactFileName(href, label));

        [Fact]
        public void ArtifactFileNameKeepsTheTailOfALongName()
            => Assert.Equal(new string('b', 116) + ".txt", ChatController.ArtifactFileName("/api/artifacts/s/" + new string('a', 20) + new string('b', 116) + ".txt", ""));

        [Fact]
        public void DocTextsInlineAttachedFiles()
        {
            var docs = JArray.Parse("[\"plain\", {\"name\":\"a.md\",\"text\":\"# A\"}, {\"name\":\"empty\"}, 7, {\"text\":\"anon\"}]");
            Assert.Equal(new[] { "plain", "[attached file: a.md]\n# A", "[attached file: ]\nanon" }, Call<string[]>("DocTexts", docs));
            Assert.Null(Call<string[]>("DocTexts", new JObject()));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    // ══════════════════════════════════════════════════════════════════════
    // ChatController — the store folder, the prefs kept beside the token,
    // ids, clocks and keys, and one stored conversation.
    // ══════════════════════════════════════════════════════════════════════
    public sealed partial class ChatController
    {
        /// <summary>%LOCALAPPDATA%\BrariBex: log, token, prefs, conversations.</summary>
        internal static string StoreDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariBex");

        private static string PrefsPath => Path.Combine(StoreDir, "prefs.json");
        private static readonly object _prefsGate = new object();

        // Null only for a key never set: a stored "" reads back as "".
        private static string GetPref(string key)
        {
            try { return (string)ReadPrefs()[key]; }
            catch (Exception e) { Log.Write("prefs: unreadable just now: " + e.GetType().Name); return null; }
        }

        // Never throws; null is stored as "".
        private static void SetPref(string key, string value)
        {
            try
            {
                lock (_prefsGate)
                {
                    var prefs = ReadPrefs();
                    prefs[key] = value ?? string.Empty;
                    TokenStore.WriteAtomic(PrefsPath, Encoding.UTF8.GetBytes(prefs.ToString()));
                }
            }
            catch (Exception e) { Log.Write("prefs: " + key + " was not saved: " + e.GetType().Name); }
        }

        // Prefs are shared by every window, so they are read again each time. A missing or damaged
        // file reads as empty; one that cannot be read just now throws, so no write drops the rest.
        private static JObject ReadPrefs()
        {
            if (!File.Exists(PrefsPath)) return new JObject();
            var text = File.ReadAllText(PrefsPath);
            try { return JObject.Parse(text); }
            catch (JsonReaderException) { return new JObject(); }
        }

        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The token's exp claim in Unix ms; 0 when it has no readable expiry.</summary>
        private static long TokenExpMs(string token)
        {
            try
            {
                var parts = (token ?? string.Empty).Split('.');
                if (parts.Length < 2) return 0;
                var exp = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])))["exp"];
                return exp != null && (exp.Type == JTokenType.Integer || exp.Type == JTokenType.Float) ? (long)((double)exp * 1000) : 0;
            }
            catch { return 0; }
        }

        private static string NewId() => Guid.NewGuid().ToString("D");

        /// <summary>A file-name-safe key: the first 32 lowercase hex characters of SHA-256(UTF-8).</summary>
        internal static string HashKey(string s)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)).Take(16).Select(b => b.ToString("x2")));
        }

        internal static byte[] Base64UrlDecode(string s)
        {
            var b64 = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }

        /// <summary>One row of conversations\&lt;key&gt;.json.</summary>
        internal sealed class StoredConversation
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("turns")] public List<ConversationTurn> Turns { get; set; }
            [JsonProperty("updatedAt")] public long UpdatedAt { get; set; }
            [JsonProperty("named")] public bool Named { get; set; }
            [JsonProperty("handBack", NullValueHandling = NullValueHandling.Ignore)] public List<string> HandBack { get; set; }
        }

        // A question that never reached the server leaves the live history and the stored
        // chat that holds it (which may no longer be the one on screen); a chat left empty goes.
        private void Unrecord(ConversationTurn question)
        {
            try
            {
                var id = question.ClientTurnId;
                _history.RemoveAll(t => ReferenceEquals(t, question) || t.ClientTurnId == id);
                UnderStoreLock(() =>
                {
                    var convs = LoadConversations(out var readable, out _);
                    var c = convs.FirstOrDefault(x => x.Turns != null && x.Turns.Any(t => t.Role == "user" && t.ClientTurnId == id));
                    if (!readable || c == null) return;
                    c.Turns.RemoveAll(t => t.Role == "user" && t.ClientTurnId == id);
                    if (c.Turns.Count == 0) convs.Remove(c);
                    SaveConversations(convs);
                }, null);
            }
            catch (Exception e) { Log.Write("unrecord: " + e.GetType().Name); }
        }
    }
}

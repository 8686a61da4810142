using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// The signed-in session token, kept in %LOCALAPPDATA%\BrariBex\token.bin and protected for
    /// the current Windows user. Every Visual Studio window of that user shares it, so it is read
    /// again on every call.
    /// </summary>
    internal static class TokenStore
    {
        private static string FilePath => Path.Combine(ChatController.StoreDir, "token.bin");

        // Null when none is stored or it cannot be read; never throws. Log.Error would report
        // through ErrorReporter, which asks for the token again, so only Log.Write is used.
        public static string Get()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
                return token.Length == 0 ? null : token;
            }
            catch (Exception e)
            {
                Log.Write("token: the stored token could not be read: " + e.GetType().Name);
                return null;
            }
        }

        // An empty token is a sign-out.
        public static void Set(string token)
        {
            if (string.IsNullOrEmpty(token)) { Clear(); return; }
            WriteAtomic(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }

        public static void Clear()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }

        /// <summary>Writes through a temp file, so readers see the old file or the whole new one.</summary>
        internal static void WriteAtomic(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}

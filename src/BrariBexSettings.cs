/*
 * Holds one immutable snapshot of the options the package reads, with null text replaced by empty
 * strings and a blank URL by the local default. Once published it can be shared across threads.
 */
namespace BrariBex.VisualStudio
{
    /// <summary>Immutable snapshot of the options the package reads from Tools → Options.</summary>
    public sealed class BrariBexSettings
    {
        public BrariBexSettings(string backendUrl, string username, string pinnedKeyId, bool allowUnsignedDev, bool redactSecretsInLogs)
        {
            BackendUrl = string.IsNullOrWhiteSpace(backendUrl) ? "http://localhost:7000" : backendUrl;
            Username = username ?? string.Empty;
            PinnedKeyId = pinnedKeyId ?? string.Empty;
            AllowUnsignedDev = allowUnsignedDev;
            RedactSecretsInLogs = redactSecretsInLogs;
        }

        public string BackendUrl { get; }
        public string Username { get; }
        public string PinnedKeyId { get; }
        public bool AllowUnsignedDev { get; }
        public bool RedactSecretsInLogs { get; }

        /// <summary>
        /// Each access builds a new instance; the defaults keep unsigned-dev runs off and log
        /// redaction on.
        /// </summary>
        public static BrariBexSettings Defaults => new BrariBexSettings("http://localhost:7000", string.Empty, string.Empty, false, true);
    }
}

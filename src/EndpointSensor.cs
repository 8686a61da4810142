using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// This machine's posture for endpoint control, from what .NET itself reports; read off the
    /// UI thread and without admin rights.
    /// </summary>
    internal static class EndpointSensor
    {
        public static Task<JObject> ScanAsync(string client) => Task.Run(() => new JObject
        {
            ["client"] = client,
            ["collected_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["os"] = Environment.OSVersion.VersionString,
            ["os_64bit"] = Environment.Is64BitOperatingSystem,
            ["machine"] = Environment.MachineName,
            ["domain"] = Environment.UserDomainName,
            ["user"] = Environment.UserName,
            ["clr"] = Environment.Version.ToString(),
            ["extension_version"] = ChatController.ExtensionVersion,
        });
    }
}

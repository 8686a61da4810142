using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    // ══════════════════════════════════════════════════════════════════════
    // ChatController — governance: the account's features, the endpoint scan
    // and removable-drive reports while endpoint control is on. Timer ticks
    // run on the thread pool and never throw.
    // ══════════════════════════════════════════════════════════════════════
    public sealed partial class ChatController
    {
        private DateTime _lastEndpointScanUtc;
        private bool _endpointControl;
        private Dictionary<string, JObject> _usbSeen;

        private async Task SendFeaturesAsync()
        {
            try
            {
                var client = _client;
                var token = TokenStore.Get();
                var epoch = _accountEpoch;
                if (string.IsNullOrEmpty(token)) return;
                var features = await client.MyFeaturesAsync();
                NoteTranscriptCapability(client, AccountOf(token), epoch, features);
                // An answer about an account that is no longer signed in here changes nothing.
                if (epoch != _accountEpoch) return;
                var on = features["endpoint_control"];
                _endpointControl = on != null && (on.Type == JTokenType.Boolean ? (bool)on : on.Type == JTokenType.Integer && (long)on == 1);
                Post(new { type = "features", features });
                await MaybeScanEndpointAsync(_endpointControl);
            }
            catch (Exception e) { Log.Write("features: not read: " + e.Message); }
        }

        // Only once the store is bound (before ready the client still has the start-up URL).
        private async Task SensorTickAsync()
        {
            var token = TokenStore.Get();
            if (!string.IsNullOrEmpty(token) && !IsExpired(token) && _loaded) await SendFeaturesAsync();
        }

        // The first look at the removable drives is the baseline; each drive that appears or
        // goes after it is reported.
        private async Task UsbTickAsync()
        {
            try
            {
                var token = TokenStore.Get();
                if (string.IsNullOrEmpty(token) || IsExpired(token) || !_loaded || !_endpointControl) return;
                var now = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                    .Select(d => new JObject { ["drive"] = d.Name, ["label"] = d.VolumeLabel, ["format"] = d.DriveFormat, ["size"] = d.TotalSize })
                    .ToDictionary(d => d.ToString());
                var seen = _usbSeen;
                _usbSeen = now;
                if (seen == null) return;
                foreach (var key in now.Keys.Except(seen.Keys)) await ReportUsbAsync("inserted", now[key]);
                foreach (var key in seen.Keys.Except(now.Keys)) await ReportUsbAsync("removed", seen[key]);
            }
            catch (Exception e) { Log.Write("usb: " + e.Message); }
        }

        private Task ReportUsbAsync(string what, JObject drive)
        {
            var body = new JObject { ["client"] = "vs", ["event"] = what, ["at"] = NowMs() };
            body.Merge(drive);
            return _client.ReportUsbAsync(body);
        }
    }
}

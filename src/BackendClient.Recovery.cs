using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public sealed partial class BackendClient
    {
        /// <summary>
        /// Post a continuation (approve, answer, tool results). A request the appliance did not take is
        /// ridden out in <see cref="OpenAsync"/>; once sent, it is never sent again. A parked reply throws
        /// <see cref="ParkedException"/>, a refused one <see cref="HttpStatusException"/> with the server's detail.
        /// </summary>
        private async Task<JObject> ContinuationAsync(string path, JObject body, string label, CancellationToken ct,
                                                      Action<bool> onWait)
        {
            string json = body.ToString(Formatting.None);
            using (var resp = await OpenAsync(
                       () => NewRequest(HttpMethod.Post, path, new StringContent(json, Encoding.UTF8, "application/json")),
                       label, ct, onWait).ConfigureAwait(false))
            {
                Log.Write(label + ": HTTP " + (int)resp.StatusCode + " " + BaseUrl + path);
                JObject reply = null;
                try { reply = ReadJson(await ReadBodyAsync(resp).ConfigureAwait(false)) as JObject; }
                catch (JsonException) { }
                var parked = reply?["parked"] as JObject
                             ?? (reply?["parked"]?.Type == JTokenType.Boolean && (bool)reply["parked"]
                                 || ChatController.Str(reply?["state"]) == "parked" ? reply : null);
                if (parked != null) throw ParkedException.From(parked, Recovery.RetryAfterMs(resp));
                var detail = ChatController.Str(reply?["detail"]);
                if (detail != null && !resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.Unauthorized)
                    throw new HttpStatusException(detail, (int)resp.StatusCode);
                ThrowIfBadStatus(resp, label);
                return reply ?? new JObject();
            }
        }

        /// Best effort: the JSON at path, or null on a refused status, a body that is not JSON or a
        /// network error. Bounded by its own 10 s, as the client itself waits forever.
        public async Task<JToken> GetJsonAsync(string path, CancellationToken ct = default)
        {
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(10000);
                    using (var req = NewRequest(HttpMethod.Get, path))
                    using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token)
                                                 .ConfigureAwait(false))
                        return resp.IsSuccessStatusCode ? ReadJson(await ReadBodyAsync(resp).ConfigureAwait(false)) : null;
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested) { return null; }
        }

        // Parsed as sent: a string shaped like a date stays a string.
        private static JToken ReadJson(string text)
        {
            using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(r);
        }
    }
}

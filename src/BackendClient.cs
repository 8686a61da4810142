/*
 * Wraps every HTTP call made to one backend appliance: sign-in with an optional second step, model
 * and governance queries, uploads, and the agent loop with its continuations, inject, stop and
 * attach calls. Each request is built by NewRequest, which reads the current _token at that
 * moment, so SetToken, LoginAsync and MfaVerifyAsync change what every later request and every
 * retry carries. Most calls send once. SendResilientAsync retries short calls after transport
 * failures, and OpenAsync keeps resending a loop submission until the server gives a verdict; both
 * stop once the token belongs to a different account. Streamed responses are cut into
 * server-sent-event frames by ReadFramesAsync and handed to a caller callback as LoopEvent
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace BrariBex.VisualStudio
{
    public sealed partial class BackendClient : IDisposable
    {
        /// <summary>
        /// The single HttpClient used by every call for this client's lifetime; it is released only
        /// by Dispose.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        /// <summary>
        /// Mutable and read afresh by NewRequest for each request, so a request factory called
        /// again on retry picks up whatever token is current then.
        /// </summary>
        private string _token;
        /// <summary>
        /// Connection cap per host that RaiseConnectionLimit tries to apply, so a long stream does
        /// not block concurrent short calls to the same appliance.
        /// </summary>
        internal const int ConnectionsToAppliance = 16;
        /// <summary>
        /// Upper bound in milliseconds for one ModelWaitAsync call, applied together with the
        /// caller's own cancellation token.
        /// </summary>
        internal const int ModelWaitTimeoutMs = 5000;
        /// <summary>
        /// Changed only by a successful LoginAsync or MfaVerifyAsync; falls back to "user" whenever
        /// the server sends no role.
        /// </summary>
        private string _role = "user";

        public BackendClient(string baseUrl, string token = null)
        {
            // Trailing slashes are trimmed so Url can append paths that begin with "/"; a null
            // base becomes an empty string, which also makes the Uri parse in RaiseConnectionLimit
            // throw and be ignored.
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _token = token;
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            RaiseConnectionLimit(handler, _baseUrl);
            // No client-wide timeout: a request ends only through its own token, the
            // ModelWaitAsync limit, the stream silence guard, or a transport failure.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }
        private static void RaiseConnectionLimit(HttpClientHandler handler, string baseUrl)
        {
            try
            {
                // Looked up by reflection, so where the handler has no such writable property the
                // lookup yields null or a read-only property and the step is skipped.
                var prop = typeof(HttpClientHandler).GetProperty("MaxConnectionsPerServer");
                if (prop != null && prop.CanWrite) prop.SetValue(handler, ConnectionsToAppliance);
            }
            catch { }
            try
            {
                // The service point limit for this host is only ever raised, never lowered; a base
                // URL that is empty or not absolute throws here and is swallowed, leaving the
                // default.
                var sp = ServicePointManager.FindServicePoint(new Uri(baseUrl));
                if (sp.ConnectionLimit < ConnectionsToAppliance) sp.ConnectionLimit = ConnectionsToAppliance;
            }
            catch { }
        }

        public string BaseUrl { get { return _baseUrl; } }

        public string Role { get { return _role; } }
        public void SetToken(string token) { _token = token; }

        private string Url(string path) { return _baseUrl + path; }

        private HttpRequestMessage NewRequest(HttpMethod method, string path, HttpContent content = null)
        {
            // The bearer header is added only when a token is set; before login every request goes
            // out without credentials.
            var req = new HttpRequestMessage(method, Url(path));
            if (!string.IsNullOrEmpty(_token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (content != null) req.Content = content;
            return req;
        }

        private static StringContent JsonBody(JToken body)
        {
            // Serialized compactly as UTF-8 JSON with an application/json content type.
            return new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }

        private static async Task<string> ReadBodyAsync(HttpResponseMessage resp)
        {
            return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private static JObject ParseObject(string body)
        {
            // Empty or whitespace bodies and JSON that is not an object both yield an empty
            // object, so callers can index without null checks; malformed JSON still throws from
            // JToken.Parse.
            if (string.IsNullOrWhiteSpace(body)) return new JObject();
            return JToken.Parse(body) as JObject ?? new JObject();
        }

        private static JArray ParseArray(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return new JArray();
            return JToken.Parse(body) as JArray ?? new JArray();
        }

        /// <summary>
        /// Walks the whole InnerException chain: an exception that wraps a SocketException two
        /// levels down still counts, while a cancellation or a JSON error with no such inner
        /// exception does not.
        /// </summary>
        private static bool IsTransient(Exception e)
        {
            for (var cur = e; cur != null; cur = cur.InnerException)
            {
                if (cur is HttpRequestException || cur is IOException || cur is SocketException || cur is WebException)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the token is unchanged, or when both tokens decode to the same account; a
        /// start token with no readable account matches only itself.
        /// </summary>
        private bool StillAs(string startToken, string startAccount)
        {
            return _token == startToken || startAccount != null && AccountOfToken(_token) == startAccount;
        }

        /// <summary>
        /// Doubling backoff capped at 4000 ms plus 0–249 ms of jitter: attempt 0 gives 500–749, 1
        /// gives 1000–1249, 2 gives 2000–2249, and 3 or more gives 4000–4249. Random is not safe
        /// for concurrent use, hence the lock on the shared instance.
        /// </summary>
        private static int Backoff(int attempt)
        {
            int jitter;
            lock (Rng) { jitter = Rng.Next(0, 250); }
            return Math.Min(4000, 500 * (1 << attempt)) + jitter;
        }

        /// <summary>
        /// Retries only thrown exceptions; any HTTP status, error codes included, is returned to
        /// the caller untouched. With the default of 4 tries there are at most 4 sends, separated
        /// by Backoff(0), Backoff(1) and Backoff(2). make runs once per attempt so each send gets a
        /// new request carrying the token current at that moment.
        /// </summary>
        private async Task<HttpResponseMessage> SendResilientAsync(Func<HttpRequestMessage> make, string label, int tries = 4)
        {
            // The identity at the first send is what every retry is compared against.
            string startToken = _token;
            string startAccount = AccountOfToken(startToken);
            Exception last = null;
            for (int i = 0; i < tries; i++)
            {
                // A request is never resent under another person's token.
                if (i > 0 && _token != startToken &&
                    (startAccount == null || AccountOfToken(_token) != startAccount))
                    throw new AccountChangedException(label);
                try
                {
                    // Sent with CancellationToken.None on a client with no timeout, so a send that
                    // hangs without failing is never abandoned here.
                    return await _http.SendAsync(make(), HttpCompletionOption.ResponseContentRead, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    last = e;
                    // Non-transient errors end the loop at once, including an exception thrown by
                    // make itself; the last permitted attempt also stops without waiting.
                    if (!IsTransient(e) || i == tries - 1) break;
                }
                await Task.Delay(Backoff(i)).ConfigureAwait(false);
            }
            // Every failure path ends in this IOException with the last exception as its inner
            // one, so callers see one exception type for a lost connection.
            throw new IOException("lost connection to the backend at " + _baseUrl + " (" + label + ")", last);
        }

        // ---- identity ----

        public async Task<ValueTuple<string, string>> LoginAsync(string username, string password, string domain = null)
        {
            // The domain field is sent only when one is given.
            var body = new JObject { ["username"] = username, ["password"] = password };
            if (!string.IsNullOrEmpty(domain)) body["domain"] = domain;
            // Cleared before sending, so a failed or ordinary login never leaves an earlier
            // challenge behind.
            PendingMfa = null;
            using (var req = NewRequest(HttpMethod.Post, "/api/auth/login", JsonBody(body)))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                // The message carries the server's own detail text when RefusalAsync can read one.
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException(await RefusalAsync(resp, "login").ConfigureAwait(false));
                var obj = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                // Only a JSON boolean true counts; a missing field, a string "true" or a number
                // means no second step is requested.
                bool challenged = obj["mfa_required"]?.Type == JTokenType.Boolean
                                  && (bool)obj["mfa_required"];
                // A challenge without an mfa_token is not treated as one, and the method then
                // requires an access_token like a plain login.
                if (challenged && !string.IsNullOrEmpty((string)obj["mfa_token"]))
                {
                    PendingMfa = new MfaChallenge
                    {
                        MfaToken = (string)obj["mfa_token"],
                        Enrol = obj["enrol"]?.Type == JTokenType.Boolean && (bool)obj["enrol"],
                        Username = (string)obj["username"] ?? username,
                        Detail = (string)obj["detail"] ?? string.Empty,
                    };
                    // A null token signals that a second step is pending; _token and _role are
                    // left as they were, and the caller finishes with MfaVerifyAsync using
                    // PendingMfa.MfaToken and the user's code.
                    return new ValueTuple<string, string>(null, (string)obj["role"] ?? "user");
                }
                var token = (string)obj["access_token"];
                if (string.IsNullOrEmpty(token))
                    throw new InvalidOperationException("login: no access_token in response");
                // Stored so that every later request carries the new session.
                _token = token;
                _role = (string)obj["role"] ?? "user";
                return new ValueTuple<string, string>(token, _role);
            }
        }

        /// <summary>
        /// Set only by LoginAsync when the server asks for a second step; cleared by the next login
        /// attempt or a successful verification.
        /// </summary>
        public MfaChallenge PendingMfa { get; private set; }

        public async Task<ValueTuple<string, string>> MfaVerifyAsync(string mfaToken, string code)
        {
            // On a refused code PendingMfa is left in place, so the same challenge can be tried
            // again.
            var body = new JObject { ["mfa_token"] = mfaToken, ["code"] = code };
            using (var req = NewRequest(HttpMethod.Post, "/api/auth/mfa/verify", JsonBody(body)))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException(await RefusalAsync(resp, "second step").ConfigureAwait(false));
                var obj = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                var token = (string)obj["access_token"];
                if (string.IsNullOrEmpty(token))
                    throw new InvalidOperationException("second step: no access_token in response");
                _token = token;
                _role = (string)obj["role"] ?? "user";
                PendingMfa = null;
                return new ValueTuple<string, string>(token, _role);
            }
        }

        /// <summary>
        /// Prefers the server's non-empty string detail; otherwise, or when the body cannot be read
        /// or parsed, the text is "&lt;what&gt; failed: HTTP &lt;code&gt;", for example "login
        /// failed: HTTP 403".
        /// </summary>
        private static async Task<string> RefusalAsync(HttpResponseMessage resp, string what)
        {
            try
            {
                var body = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                var detail = body["detail"]?.Type == JTokenType.String ? (string)body["detail"] : null;
                if (!string.IsNullOrEmpty(detail)) return detail;
            }
            catch { }
            return what + " failed: HTTP " + ((int)resp.StatusCode);
        }

        /// <summary>
        /// Returns the fresh token without storing it: the caller must pass it to SetToken for
        /// later requests to use it.
        /// </summary>
        public async Task<string> RefreshAsync(string token)
        {
            var body = new JObject { ["token"] = token };
            using (var req = NewRequest(HttpMethod.Post, "/api/auth/refresh", JsonBody(body)))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException("refresh failed: HTTP " + ((int)resp.StatusCode));
                var obj = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                var fresh = (string)obj["access_token"];
                if (string.IsNullOrEmpty(fresh))
                    throw new InvalidOperationException("refresh: no access_token");
                return fresh;
            }
        }

        /// <summary>
        /// Never throws: a refused status, an unreadable body or a transport failure all give an
        /// empty array.
        /// </summary>
        public async Task<JArray> DomainsAsync()
        {
            try
            {
                using (var req = NewRequest(HttpMethod.Get, "/api/auth/domains", null))
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return new JArray();
                    var body = JToken.Parse(await ReadBodyAsync(resp).ConfigureAwait(false));
                    if (body is JArray arr) return arr;
                    // Accepts either a bare JSON array or an object whose domains field is an
                    // array.
                    return (body as JObject)?["domains"] as JArray ?? new JArray();
                }
            }
            catch { return new JArray(); }
        }

        public async Task<JObject> HealthAsync()
        {
            // Throws on a refused status; a body that is not valid JSON throws from parsing.
            using (var req = NewRequest(HttpMethod.Get, "/health", null))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)resp.StatusCode));
                return ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Accepts two shapes: a bare array of models, which leaves Active null, or an object with
        /// models and active fields.
        /// </summary>
        public async Task<ModelCatalog> GetModelCatalogAsync()
        {
            using (var req = NewRequest(HttpMethod.Get, "/models", null))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)resp.StatusCode));
                var body = JToken.Parse(await ReadBodyAsync(resp).ConfigureAwait(false));
                if (body is JArray bare) return new ModelCatalog { Models = bare };
                var obj = body as JObject;
                var active = obj?["active"];
                return new ModelCatalog
                {
                    Models = obj?["models"] as JArray ?? new JArray(),
                    Active = active != null && active.Type == JTokenType.String && ((string)active).Length > 0 ? (string)active : null,
                };
            }
        }

        public async Task<JObject> ModelActivityAsync()
        {
            using (var req = NewRequest(HttpMethod.Get, "/models/activity", null))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)resp.StatusCode));
                return ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Only the status is checked; any response body is ignored.
        /// </summary>
        public async Task SetActiveModelAsync(string name)
        {
            var body = new JObject { ["name"] = name };
            using (var req = NewRequest(HttpMethod.Post, "/models/active", JsonBody(body)))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)resp.StatusCode));
            }
        }

        // ---- governance ----

        public async Task<JObject> MyFeaturesAsync()
        {
            using (var req = NewRequest(HttpMethod.Get, "/api/governance/my-features", null))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)resp.StatusCode));
                return ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
            }
        }

        public async Task<JArray> MyResourcesAsync()
        {
            using (var req = NewRequest(HttpMethod.Get, "/api/resources/mine", null))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)resp.StatusCode));
                var obj = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                // A missing or non-array resources field gives an empty array rather than an
                // error.
                return obj["resources"] as JArray ?? new JArray();
            }
        }

        /// <summary>
        /// The status is ignored and the response disposed unread, but transport failures still
        /// propagate to the caller, unlike the stop and ack calls.
        /// </summary>
        public async Task ReportEndpointAsync(JObject body)
        {
            using (var req = NewRequest(HttpMethod.Post, "/api/governance/endpoint-report", JsonBody(body)))
            using (await _http.SendAsync(req).ConfigureAwait(false)) { }
        }

        public async Task ReportUsbAsync(JObject body)
        {
            using (var req = NewRequest(HttpMethod.Post, "/api/governance/usb-event", JsonBody(body)))
            using (await _http.SendAsync(req).ConfigureAwait(false)) { }
        }

        public async Task<JObject> MentorStatusAsync()
        {
            using (var req = NewRequest(HttpMethod.Get, "/api/mentor/status", null))
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)resp.StatusCode));
                return ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Routed through SendResilientAsync, so transport failures are retried and a connection
        /// that stays down surfaces as IOException.
        /// </summary>
        public async Task<BoxKey> BoxPubkeyAsync()
        {
            using (var resp = await SendResilientAsync(() => NewRequest(HttpMethod.Get, "/agent/box_pubkey"),
                                                       "box_pubkey").ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException("box_pubkey failed: HTTP " + ((int)resp.StatusCode));
                var obj = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                return new BoxKey
                {
                    Signing = (bool?)obj["signing"] == true,
                    KeyId = (string)obj["key_id"],
                    PublicPem = (string)obj["public_pem"],
                };
            }
        }

        /// <summary>
        /// Same as the three-argument overload with no language field.
        /// </summary>
        public Task<string> TranscribeAsync(byte[] audio, string mime) { return TranscribeAsync(audio, mime, null); }

        public async Task<string> TranscribeAsync(byte[] audio, string mime, string language)
        {
            // Falls back to audio/webm when no type is given.
            string contentType = string.IsNullOrEmpty(mime) ? "audio/webm" : mime;
            // A fresh request per attempt: a request body cannot be resent.
            Func<HttpRequestMessage> make = () =>
            {
                var form = new MultipartFormDataContent();
                var file = new ByteArrayContent(audio ?? new byte[0]);
                // Parse throws on a malformed type; since this runs inside make,
                // SendResilientAsync treats it as non-transient and reports it as a
                // lost-connection IOException.
                file.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                // The file name follows the type: "audio/wav" or "audio/x-wav" gives audio.wav,
                // anything else, such as "audio/ogg", gives audio.webm.
                form.Add(file, "file",
                    contentType.IndexOf("wav", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "audio.wav" : "audio.webm");
                if (!string.IsNullOrEmpty(language)) form.Add(new StringContent(language), "language");
                return NewRequest(HttpMethod.Post, "/v1/audio/transcriptions", form);
            };
            using (var resp = await SendResilientAsync(make, "transcribe").ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException("transcribe failed: HTTP " + ((int)resp.StatusCode));
                var obj = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                // A response without text yields an empty string, not null.
                return (string)obj["text"] ?? string.Empty;
            }
        }

        public async Task<JObject> UploadFileAsync(byte[] data, string filename, string conversationId)
        {
            // A fresh request per attempt (a request body cannot be resent).
            Func<HttpRequestMessage> make = () =>
            {
                var form = new MultipartFormDataContent();
                var file = new ByteArrayContent(data ?? new byte[0]);
                file.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
                // A null filename is sent as "file"; conversation_id is always sent, empty when
                // null.
                form.Add(file, "file", filename ?? "file");
                form.Add(new StringContent(conversationId ?? string.Empty), "conversation_id");
                return NewRequest(HttpMethod.Post, "/api/uploads", form);
            };
            using (var resp = await SendResilientAsync(make, "upload").ConfigureAwait(false))
            {
                // The body is read before the status check so a refused upload can report the
                // server's detail.
                var body = await ReadBodyAsync(resp).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    string detail = null;
                    try { detail = (string)ParseObject(body)["detail"]; } catch { }
                    throw new HttpRequestException(
                        string.IsNullOrEmpty(detail) ? "upload failed: HTTP " + ((int)resp.StatusCode) : detail);
                }
                return ParseObject(body);
            }
        }

        /// <summary>
        /// A refused status comes back as (false, status, detail) instead of an exception; a
        /// transport failure still throws IOException. Null ids become empty path segments.
        /// </summary>
        public async Task<ValueTuple<bool, int, string>> DeleteArtifactAsync(string sessionId, string filename)
        {
            Func<HttpRequestMessage> make = () => NewRequest(HttpMethod.Delete,
                "/api/artifacts/" + Uri.EscapeDataString(sessionId ?? string.Empty) + "/" +
                Uri.EscapeDataString(filename ?? string.Empty));
            using (var resp = await SendResilientAsync(make, "delete-artifact").ConfigureAwait(false))
            {
                var body = await ReadBodyAsync(resp).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                    return new ValueTuple<bool, int, string>(true, (int)resp.StatusCode, string.Empty);
                string detail = string.Empty;
                try { detail = (string)ParseObject(body)["detail"] ?? string.Empty; } catch { }
                return new ValueTuple<bool, int, string>(false, (int)resp.StatusCode, detail);
            }
        }

        // ---- conversations ----

        /// Remove a conversation from the server record (the backend's
        /// DELETE /api/conversations/{id}). Best-effort: a failure raises
        /// nothing and returns false.
        public async Task<bool> DeleteConversationAsync(string conversationId)
        {
            // An empty id sends nothing.
            if (string.IsNullOrEmpty(conversationId)) return false;
            try
            {
                using (var req = NewRequest(HttpMethod.Delete,
                    "/api/conversations/" + Uri.EscapeDataString(conversationId)))
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        // ---- continuations ----

        public async Task<JObject> ApproveAsync(string approvalId, IDictionary<string, bool> approvals, string approvalMode,
                                                bool? supervisorMode = null, CancellationToken ct = default,
                                                Action<bool> onWait = null, IEnumerable<string> always = null)
        {
            var ap = new JObject();
            // Each decision is copied under its own key; null approvals send an empty object.
            if (approvals != null) foreach (var kv in approvals) ap[kv.Key] = kv.Value;
            var body = new JObject
            {
                ["approval_id"] = approvalId,
                ["approvals"] = ap,
                ["approval_mode"] = string.IsNullOrEmpty(approvalMode) ? "ask" : approvalMode,
                ["client_tools"] = true,
                ["client_machine_tools"] = new JArray(LocalToolExecutor.MachineTools),
                ["client_os"] = "windows",
            };
            // supervisor_mode is included only when the caller sets it, leaving the server's
            // default otherwise.
            if (supervisorMode != null) body["supervisor_mode"] = supervisorMode.Value;
            // Capabilities the user has allowed for the whole conversation,
            // carried at every decision.
            var alwaysNames = new JArray();
            if (always != null)
                foreach (var name in always)
                    if (!string.IsNullOrEmpty(name)) alwaysNames.Add(name);
            // The field is left out entirely when no non-empty names remain.
            if (alwaysNames.Count > 0) body["always"] = alwaysNames;
            body["context"] = new JObject { ["client_caps"] = ClientCapabilities.Json };
            return await ContinuationAsync("/agent/approve", body, "approve", ct, onWait)
                .ConfigureAwait(false);
        }

        public async Task<JObject> AnswerAsync(JObject answer, string approvalMode, bool? supervisorMode = null,
                                               CancellationToken ct = default, Action<bool> onWait = null)
        {
            // Ids are copied from the answer; a null answer sends null ids.
            var body = new JObject
            {
                ["request_id"] = answer?["request_id"],
                ["question_id"] = answer?["question_id"],
            };
            // When other is present it is sent instead of choice, never both; without either,
            // choice is an empty array.
            if (answer?["other"] != null)
                body["other"] = answer["other"]; // free-text answer outside the options
            else
                body["choice"] = answer?["choice"] ?? new JArray();

            body["approval_mode"] = string.IsNullOrEmpty(approvalMode) ? "ask" : approvalMode;
            body["client_tools"] = true;
            body["client_machine_tools"] = new JArray(LocalToolExecutor.MachineTools);
            body["client_os"] = "windows";
            if (supervisorMode != null) body["supervisor_mode"] = supervisorMode.Value;
            body["context"] = new JObject { ["client_caps"] = ClientCapabilities.Json };
            return await ContinuationAsync("/agent/answer", body, "answer", ct, onWait)
                .ConfigureAwait(false);
        }

        public async Task<JObject> InjectAsync(string runId, string message, string clientTurnId = null)
        {
            // Returns null without a request for a missing run or a blank message; any refusal or
            // failure also gives null, so callers cannot tell the two apart.
            if (string.IsNullOrEmpty(runId) || string.IsNullOrWhiteSpace(message)) return null;
            try
            {
                var body = new JObject { ["run_id"] = runId, ["message"] = message };
                if (!string.IsNullOrEmpty(clientTurnId)) body["client_turn_id"] = clientTurnId;
                using (var req = NewRequest(HttpMethod.Post, "/agent/inject", JsonBody(body)))
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    return ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                }
            }
            catch
            {
                return null;
            }
        }

        public async Task<JObject> RunStepsAsync(string runId)
        {
            // A missing run id returns null without sending anything.
            if (string.IsNullOrEmpty(runId)) return null;
            try
            {
                using (var req = NewRequest(HttpMethod.Get,
                    "/agent/runs/" + Uri.EscapeDataString(runId) + "/steps"))
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    var body = ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                    // The body is returned only when its steps field is an array; any other shape
                    // gives null.
                    return body?["steps"] is JArray ? body : null;
                }
            }
            catch
            {
                return null;
            }
        }

        public async Task<JObject> WithdrawInjectAsync(string runId, string id)
        {
            // Both the run id and the message id are required; otherwise null is returned without
            // a request.
            if (string.IsNullOrEmpty(runId) || string.IsNullOrEmpty(id)) return null;
            try
            {
                var body = new JObject { ["run_id"] = runId, ["id"] = id };
                using (var req = NewRequest(HttpMethod.Post, "/agent/inject/withdraw", JsonBody(body)))
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    return ParseObject(await ReadBodyAsync(resp).ConfigureAwait(false));
                }
            }
            catch
            {
                return null;
            }
        }

        public async Task StopRunAsync(string runId)
        {
            // Best effort: the status is ignored and every failure is swallowed.
            if (string.IsNullOrEmpty(runId)) return;
            try
            {
                using (var req = NewRequest(HttpMethod.Post,
                    "/agent/runs/" + Uri.EscapeDataString(runId) + "/stop"))
                using (await _http.SendAsync(req).ConfigureAwait(false)) { }
            }
            catch { }
        }

        public async Task<JObject> ModelWaitAsync(string runId, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(runId)) return null;
            try
            {
                // The linked source ends the call when either the caller cancels or 5000 ms pass;
                // both surface as an exception that the outer catch turns into null.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(ModelWaitTimeoutMs);
                    using (var req = NewRequest(HttpMethod.Get,
                        "/agent/runs/" + Uri.EscapeDataString(runId) + "/model_wait"))
                    using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead,
                                                            cts.Token).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return null;
                        // JSON that is not an object gives null; an empty or malformed body throws
                        // and is also caught as null.
                        return JToken.Parse(await ReadBodyAsync(resp).ConfigureAwait(false)) as JObject;
                    }
                }
            }
            catch { return null; }
        }

        public async Task AckTurnAsync(string conversationId, string assistantTurnId)
        {
            // Both ids are needed; otherwise nothing is sent, and send failures are swallowed.
            if (string.IsNullOrEmpty(conversationId) || string.IsNullOrEmpty(assistantTurnId)) return;
            try
            {
                var body = new JObject
                {
                    ["conversation_id"] = conversationId,
                    ["assistant_turn_id"] = assistantTurnId,
                };
                using (var req = NewRequest(HttpMethod.Post, "/agent/turns/ack", JsonBody(body)))
                using (await _http.SendAsync(req).ConfigureAwait(false)) { }
            }
            catch { }
        }

        public async Task<JObject> ToolResultAsync(string requestId, IDictionary<string, ToolResult> results,
                                                   string approvalMode, object context, bool? supervisorMode = null,
                                                   CancellationToken ct = default, Action<bool> onWait = null)
        {
            // Each tool's result becomes an object with observation and success; a null entry
            // sends a null observation and success false.
            var wire = new JObject();
            if (results != null)
                foreach (var kv in results)
                {
                    var r = kv.Value;
                    wire[kv.Key] = new JObject
                    {
                        ["observation"] = r != null ? r.Observation : null,
                        ["success"] = r != null && r.Success,
                    };
                }
            var body = new JObject
            {
                ["request_id"] = requestId,
                ["results"] = wire,
                ["approval_mode"] = string.IsNullOrEmpty(approvalMode) ? "auto" : approvalMode,
                ["client_machine_tools"] = new JArray(LocalToolExecutor.MachineTools),
            };
            // Converted with the default serializer rather than SerSettings, so null properties
            // inside context are kept.
            if (context != null) body["context"] = JToken.FromObject(context);
            if (supervisorMode != null) body["supervisor_mode"] = supervisorMode.Value;
            return await ContinuationAsync("/agent/tool_result", body, "tool_result", ct, onWait)
                .ConfigureAwait(false);
        }

        /// Throws on a refused status: a 401 as <see cref="UnauthorizedAccessException"/>,
        /// anything else as <see cref="HttpStatusException"/> carrying the status.
        private static void ThrowIfBadStatus(HttpResponseMessage resp, string what)
        {
            if (resp.IsSuccessStatusCode) return;
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException(what + ": HTTP 401");
            throw new HttpStatusException(what + " failed: HTTP " + ((int)resp.StatusCode), (int)resp.StatusCode);
        }

        /// <summary>
        /// Submit an agent loop and read its events. A send that was refused or
        /// never reached the appliance is retried after waiting for it (see
        /// <see cref="OpenAsync"/>); once the server has accepted, frames are
        /// never resent.
        /// </summary>
        public async Task StreamLoopAsync(LoopRequest req, Func<LoopEvent, Task> onEvent,
                                          CancellationToken ct, Action<bool> onWait = null)
        {
            // Serialized once, omitting null properties; the factory below wraps the same text in
            // a new StringContent per attempt because content cannot be sent twice.
            string json = JsonConvert.SerializeObject(req, SerSettings);

            using (var resp = await OpenAsync(
                       () => Streamed(NewRequest(HttpMethod.Post, "/agent/loop/stream",
                           new StringContent(json, Encoding.UTF8, "application/json"))),
                       "stream", ct, onWait).ConfigureAwait(false))
            {
                Log.Write("stream: HTTP " + (int)resp.StatusCode + " " + BaseUrl + "/agent/loop/stream");
                // OpenAsync has already filtered out the statuses it retries, so what arrives here
                // is the server's verdict; a 401 becomes UnauthorizedAccessException.
                ThrowIfBadStatus(resp, "stream");
                await ReadFramesAsync(resp, onEvent, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Send until the server accepts — or until there is no point continuing.
        /// Nothing is lost by retrying here: the request has not been answered yet,
        /// so the turn has not begun executing tools.
        /// </summary>
        private async Task<HttpResponseMessage> OpenAsync(Func<HttpRequestMessage> make, string label,
                                                          CancellationToken ct, Action<bool> onWait)
        {
            // When the appliance first failed to answer.
            DateTime? since = null;
            // attempt counts waits without a Retry-After and drives the backoff; tries counts
            // sends and drives the account check.
            int attempt = 0;
            string startToken = _token;
            string startAccount = AccountOfToken(startToken);
            int tries = 0;
            try
            {
                while (true)
                {
                    // If the account changed since this turn started, it
                    // must never be resent under another person's token.
                    if (tries++ > 0 && !StillAs(startToken, startAccount))
                        throw new AccountChangedException(label);
                    HttpResponseMessage resp = null;
                    try
                    {
                        // ResponseHeadersRead returns as soon as headers arrive, leaving the body
                        // stream open for ReadFramesAsync.
                        resp = await _http.SendAsync(make(), HttpCompletionOption.ResponseHeadersRead, ct)
                            .ConfigureAwait(false);
                    }
                    catch (Exception e) when (!ct.IsCancellationRequested && Recovery.IsUnsent(e))
                    {
                        // Reached only for failures Recovery.IsUnsent accepts while the caller has
                        // not cancelled; resp stays null and the loop waits. Every other exception
                        // propagates at once.
                        Log.Write(label + ": no connection to " + _baseUrl +
                                  " — nothing was sent; waiting for the appliance");
                    }

                    // Any status not listed in Recovery.OpenRetryStatuses is returned, error codes
                    // included, for the caller to judge.
                    if (resp != null && !Recovery.OpenRetryStatuses.Contains((int)resp.StatusCode))
                        return resp; // accepted — every one of these is the server's verdict

                    // The outage clock starts at the first failure, not at the first send.
                    if (since == null) since = Recovery.Now();
                    int? status = resp == null ? (int?)null : (int)resp.StatusCode;
                    // A Retry-After from the server takes precedence; with no response, or no
                    // header, the backoff grows with each such wait.
                    int delay = (resp == null ? null : Recovery.RetryAfterMs(resp)) ??
                                Recovery.BackoffMs(++attempt);
                    // Released before waiting so the refused connection is not held during the
                    // sleep.
                    resp?.Dispose();

                    // After 180000 ms (three minutes) since the first failure this gives up with
                    // the last status, null when nothing answered. The check comes before the
                    // sleep, so the last wait can run past that limit.
                    if (Recovery.ElapsedMs(since.Value) > 180000)
                        throw new StillDownException(label, since.Value, status);

                    if (resp != null)
                        Log.Write(label + ": HTTP " + status + " from " + _baseUrl +
                                  " — no run was started; waiting for the appliance");

                    // Announced before every sleep; the finally block sends false once, and since
                    // is set before the first announcement, each run that waited ends with false
                    // however the loop exits.
                    onWait?.Invoke(true);
                    await Recovery.Sleep(delay, ct).ConfigureAwait(false);
                    // Turns a sleep cut short by cancellation into an OperationCanceledException.
                    ct.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                if (since != null) onWait?.Invoke(false);
            }
        }


        /// A frame stream may be cut off mid-body by a stop, so its connection is not kept for reuse.
        private static HttpRequestMessage Streamed(HttpRequestMessage req)
        {
            req.Headers.ConnectionClose = true;
            return req;
        }

        private static async Task ReadFramesAsync(HttpResponseMessage resp, Func<LoopEvent, Task> onEvent,
                                                  CancellationToken ct)
        {
            // The content stream is owned by the response; disposing it below is how a blocked
            // read is interrupted.
            var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // Cancellation disposes the stream, making a pending ReadLineAsync fail promptly; the
            // catch below then treats that failure as the user's cancel.
            using (ct.Register(() => { try { stream.Dispose(); } catch { } }))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // Lines of the frame being collected; a blank line ends it.
                var frame = new List<string>();
                while (true)
                {
                    // A cancel ends reading quietly and discards any partial frame.
                    if (ct.IsCancellationRequested) break;
                    string line;
                    try
                    {
                        // Read with a silence guard: once the socket has gone
                        // dark, ReadLineAsync parks with no deadline. No
                        // stretch of the stream may exceed this silence,
                        // keep-alives included.
                        var pending = reader.ReadLineAsync();
                        using (var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            // A fresh watchdog for every line, reading StreamSilenceMs each time.
                            var watchdog = Task.Delay(StreamSilenceMs, quiet.Token);
                            var first = await Task.WhenAny(pending, watchdog).ConfigureAwait(false);
                            // Stops the watchdog delay whichever task finished first, so no timer
                            // outlives this line.
                            quiet.Cancel();
                            if (!ReferenceEquals(first, pending))
                            {
                                // Disposing unblocks the read; awaiting it afterwards observes its
                                // exception so it is not left unobserved.
                                try { stream.Dispose(); } catch { }
                                try { await pending.ConfigureAwait(false); } catch { }
                                if (ct.IsCancellationRequested) return; // the user's cancel, not silence
                                throw new IOException("the appliance sent nothing on the stream for " +
                                                      (StreamSilenceMs / 1000) + " s — taken as lost");
                            }
                        }
                        line = await pending.ConfigureAwait(false);
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        break; // the user's cancel killed the read — not an error
                    }
                    // A clean end of the stream flushes the last frame.
                    if (line == null) { await EmitFrameAsync(frame, onEvent).ConfigureAwait(false); return; }
                    // A blank line closes a frame: "event: x", "data: {}", "" emits one event and
                    // clears the buffer for the next.
                    if (line.Length == 0)
                    {
                        await EmitFrameAsync(frame, onEvent).ConfigureAwait(false);
                        frame.Clear();
                    }
                    else
                    {
                        frame.Add(line);
                    }
                }
            }
        }

        /// GET /agent/runs: the HTTP status plus the parsed body; the body is
        /// null when it is not JSON.
        public async Task<ValueTuple<int, JToken>> ListRunsAsync(CancellationToken ct)
        {
            using (var req = NewRequest(HttpMethod.Get, "/agent/runs"))
            using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                                         .ConfigureAwait(false))
            {
                // Any read or parse failure leaves data null; transport failures and cancellation
                // from SendAsync still propagate.
                JToken data = null;
                try
                {
                    var text = await ReadBodyAsync(resp).ConfigureAwait(false);
                    data = JToken.Parse(text);
                }
                catch { }
                return new ValueTuple<int, JToken>((int)resp.StatusCode, data);
            }
        }

        /// Attach to whatever the run is doing now and read its frames until
        /// the stream ends. Raises on a refused status or a broken read.
        public async Task AttachRunAsync(string runId, Func<LoopEvent, Task> onEvent, CancellationToken ct)
        {
            // Sent once with no retry; a null run id becomes an empty path segment.
            using (var req = Streamed(NewRequest(HttpMethod.Get, "/agent/runs/" + Uri.EscapeDataString(runId ?? string.Empty) + "/attach")))
            using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                         .ConfigureAwait(false))
            {
                // The log line shows the run id unescaped.
                Log.Write("attach: HTTP " + (int)resp.StatusCode + " " + BaseUrl + "/agent/runs/" + runId + "/attach");
                ThrowIfBadStatus(resp, "attach");
                await ReadFramesAsync(resp, onEvent, ct).ConfigureAwait(false);
            }
        }

        /// POST /agent/runs/{id}/resume — returns the status, the body as JSON
        /// (null when it was not JSON) and the server's Retry-After, if any.
        public async Task<ValueTuple<int, JToken, int?>> ResumeRunAsync(string runId, JObject body,
                                                                         CancellationToken ct)
        {
            using (var req = NewRequest(HttpMethod.Post,
                "/agent/runs/" + Uri.EscapeDataString(runId ?? string.Empty) + "/resume",
                JsonBody(body ?? new JObject())))
            using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                                         .ConfigureAwait(false))
            {
                JToken data = null;
                try
                {
                    var text = await ReadBodyAsync(resp).ConfigureAwait(false);
                    data = JToken.Parse(text);
                }
                catch { }
                // The third value is the server's Retry-After as read by Recovery.RetryAfterMs,
                // null when absent.
                return new ValueTuple<int, JToken, int?>((int)resp.StatusCode, data,
                    Recovery.RetryAfterMs(resp));
            }
        }

        private static async Task EmitFrameAsync(List<string> frame, Func<LoopEvent, Task> onEvent)
        {
            // Empty buffers, such as two blank lines in a row, are skipped; frames with no data
            // lines are dropped by ParseFrame returning null.
            if (frame.Count == 0) return;
            var evt = ParseFrame(frame);
            if (evt != null)
            {
                Log.Write("evt: " + evt.Kind);
                if (onEvent != null) await onEvent(evt).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Follows server-sent-event framing: the kind defaults to "message", an event line
        /// overrides it, data lines are collected, and other lines such as ":" comments or id lines
        /// are ignored. Example: "event: token" and "data: {\"t\":1}" give Kind "token" with an
        /// object payload.
        /// </summary>
        private static LoopEvent ParseFrame(List<string> lines)
        {
            string eventType = "message";
            var dataLines = new List<string>();
            foreach (var line in lines)
            {
                if (line.StartsWith("event:", StringComparison.Ordinal))
                {
                    eventType = line.Substring(6).Trim();
                }
                else if (line.StartsWith("data:", StringComparison.Ordinal))
                {
                    var d = line.Substring(5);
                    // Exactly one leading space is removed: "data:  x" keeps " x".
                    if (d.Length > 0 && d[0] == ' ') d = d.Substring(1);
                    dataLines.Add(d);
                }
            }
            // A frame with only an event line produces no event.
            if (dataLines.Count == 0) return null;
            // Multiple data lines are rejoined with newlines before parsing, so one JSON value may
            // span several lines.
            var joined = string.Join("\n", dataLines);
            JToken payload;
            // Date-shaped strings stay strings: a tool argument must reach the tool, and args_hash, as it was sent.
            var reader = new JsonTextReader(new StringReader(joined)) { DateParseHandling = DateParseHandling.None };
            // Anything that is not a single JSON value becomes a string of the whole text: "hello"
            // fails to parse, and "1 2" leaves a second token, so both arrive as string payloads.
            try { payload = JToken.ReadFrom(reader); if (reader.Read()) payload = new JValue(joined); }
            catch { payload = new JValue(joined); }
            return new LoopEvent { Kind = eventType, Payload = payload };
        }

        /// <summary>
        /// Releases the client and its handler; the instance cannot send afterwards.
        /// </summary>
        public void Dispose() { _http.Dispose(); }

        /// <summary>
        /// Used only for the loop request, so absent optional fields are left out of the body.
        /// </summary>
        private static readonly JsonSerializerSettings SerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>
        /// Shared by every instance; access goes through the lock in Backoff.
        /// </summary>
        private static readonly Random Rng = new Random();

        /// <summary>
        /// The second-step challenge from LoginAsync; Enrol is true only when the server sent a
        /// boolean true, and Username falls back to the name typed at login.
        /// </summary>
        public sealed class MfaChallenge
        {
            public string MfaToken;
            public bool Enrol;
            public string Username;
            public string Detail;
        }

        /// <summary>
        /// Active is null unless the server named a non-empty active model; Models is never null as
        /// built by GetModelCatalogAsync.
        /// </summary>
        public sealed class ModelCatalog
        {
            public string Active;
            public JArray Models = new JArray();
        }

        /// The account a session token belongs to, read from its payload
        /// without verifying it; null when it cannot be read.
        internal static string AccountOfToken(string token)
        {
            try
            {
                // The token is read as a JWT-style string: the payload is the second dot-separated
                // segment, so "a.b.c" yields "b"; fewer than two segments gives null.
                var parts = (token ?? string.Empty).Split('.');
                if (parts.Length < 2) return null;
                // base64url uses "-" and "_" where standard base64 uses "+" and "/".
                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of four: a 10-character segment gets 2 "=" (10 % 4 = 2, then
                // (4 - 2) % 4 = 2), while a 12-character one gets none.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                var payload = JObject.Parse(
                    Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                // user_id is preferred, sub is the fallback, and an empty claim counts as no
                // account.
                var claim = (string)payload["user_id"] ?? (string)payload["sub"];
                return string.IsNullOrEmpty(claim) ? null : claim;
            }
            catch { return null; }
        }

        /// <summary>
        /// Longest silence in milliseconds (60 s) tolerated between lines of a stream; read afresh
        /// for each line, so a change applies from the next read on.
        /// </summary>
        internal static int StreamSilenceMs = 60000;
    }
}

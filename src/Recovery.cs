using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static BrariBex.VisualStudio.ChatController;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// The rules for riding out an outage: which failures may be resent, how long to wait, and what to do
    /// with a run found again in the appliance's listing.
    /// </summary>
    internal static class Recovery
    {
        private static readonly Random Rng = new Random();

        // The statuses by which the appliance or its proxy says it did not take the request.
        internal static readonly HashSet<int> OpenRetryStatuses = new HashSet<int> { 502, 503 };

        /// The clock every outage is measured by; tests may move it.
        internal static Func<DateTime> Clock = () => DateTime.UtcNow;

        internal static DateTime Now() => Clock();

        internal static long ElapsedMs(DateTime since) => Math.Max(0, (long)(Now() - since).TotalMilliseconds);

        /// True only when the failure proves the request never reached the server, so resending repeats
        /// nothing. A WebException in the chain decides; without one, a SocketException does.
        internal static bool IsUnsent(Exception e)
        {
            for (var c = e; c != null; c = c.InnerException)
                if (c is WebException we)
                    return we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure
                        || we.Status == WebExceptionStatus.ProxyNameResolutionFailure || we.Status == WebExceptionStatus.SendFailure;
            for (var c = e; c != null; c = c.InnerException)
                if (c is SocketException se)
                    return se.SocketErrorCode == SocketError.ConnectionRefused || se.SocketErrorCode == SocketError.HostNotFound
                        || se.SocketErrorCode == SocketError.HostUnreachable || se.SocketErrorCode == SocketError.NetworkUnreachable
                        || se.SocketErrorCode == SocketError.NetworkDown || se.SocketErrorCode == SocketError.TryAgain;
            return false;
        }

        /// The connection broke, whether or not the request had been sent.
        internal static bool IsTransport(Exception e)
        {
            for (var c = e; c != null; c = c.InnerException)
                if (c is HttpRequestException || c is System.IO.IOException || c is SocketException || c is WebException)
                    return true;
            return false;
        }

        /// The response's Retry-After in ms (a delay, or a date from now), or null without a readable one.
        internal static int? RetryAfterMs(HttpResponseMessage resp)
        {
            var ra = resp?.Headers.RetryAfter;
            var span = ra?.Delta ?? (ra?.Date - Now());
            return span == null ? (int?)null : (int)Math.Max(0, Math.Min(int.MaxValue, span.Value.TotalMilliseconds));
        }

        /// 1 s, 2 s, 4 s, then 8 s for every later attempt, plus 0-249 ms of jitter.
        internal static int BackoffMs(int attempt)
        {
            int jitter;
            lock (Rng) jitter = Rng.Next(0, 250);
            return (1000 << Math.Min(3, Math.Max(0, attempt - 1))) + jitter;
        }

        /// Waits, returning early and quietly when ct is cancelled.
        internal static async Task Sleep(int ms, CancellationToken ct)
        {
            if (ms <= 0) return;
            try { await Task.Delay(ms, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        /// What to do about a run found in the appliance's listing (`{runs:[...]}` or a bare array):
        /// the first rule some matching row satisfies wins. The inputs are left as they are.
        internal static RecoveryDecision Decide(JToken list, List<string> ids, bool finalSeen, bool hasLastRound,
                                                List<string> pausesAsked, List<string> reposted)
        {
            var all = (list as JObject)?["runs"] as JArray ?? list as JArray;
            if (all == null) return RecoveryDecision.Of("wait", null, "listing unreadable");
            return all.OfType<JObject>().Where(r => Mine(Str(r["run_id"]), ids) || Mine(Str(r["loop_run_id"]), ids))
                .Select(r => Rule(r, finalSeen, hasLastRound, pausesAsked, reposted)).Where(x => x.Item2 != null)
                .OrderBy(x => x.Item1).Select(x => x.Item2).FirstOrDefault()
                ?? RecoveryDecision.Of("wait", null, "nothing to take up");
        }

        // One row's verdict, ranked by the order of the rules: live, repost, tools, person, parked, finished.
        private static (int, RecoveryDecision) Rule(JObject r, bool finalSeen, bool hasLastRound,
                                                    List<string> pausesAsked, List<string> reposted)
        {
            string state = Str(r["state"]), rid = Str(r["run_id"]) ?? Str(r["loop_run_id"]),
                   at = Str(r["loop_run_id"]) ?? Str(r["run_id"]), awaiting = PausedFor(r), req = Str(r["request_id"]);
            if (r["done"]?.Type == JTokenType.Boolean && (bool)r["done"])
                return (6, finalSeen ? null : RecoveryDecision.Of("attach", at, "finished: collecting the unseen final"));
            if (state == null || state == "live") return (1, RecoveryDecision.Of("attach", at, "still working"));
            if (awaiting == "tools" && req != null && !reposted.Contains(req) && hasLastRound)
                return (2, new RecoveryDecision { Kind = "repost", RunId = rid, RequestId = req, Why = "waiting for this machine's tool results" });
            if (awaiting == null)
                return (5, Str(r["reason"]) == "model_unavailable" ? RecoveryDecision.Of("offer", rid, "parked: the model is unavailable")
                                                                  : RecoveryDecision.Of("resume", rid, "not executing (" + state + ")"));
            var key = awaiting == "tools" ? req ?? rid + "/tools" : Str(r[awaiting == "approval" ? "approval_id" : "request_id"]) ?? rid + "/" + awaiting;
            return (awaiting == "tools" ? 3 : 4, pausesAsked.Contains(key) ? null
                : new RecoveryDecision { Kind = "attach", RunId = at, Pause = key, Why = "paused on " + awaiting + ": fetching it again" });
        }

        private static bool Mine(string id, List<string> ids) => !string.IsNullOrEmpty(id) && ids.Contains(id);
    }

    /// One verdict of <see cref="Recovery.Decide"/>: resume, attach, repost, offer or wait.
    internal sealed class RecoveryDecision
    {
        public string Kind, RunId, RequestId, Pause, Why;

        public static RecoveryDecision Of(string kind, string runId, string why) =>
            new RecoveryDecision { Kind = kind, RunId = runId, Why = why };
    }

    /// The server gave up on a pause and parked the run instead of continuing it.
    internal sealed class ParkedException : Exception
    {
        private ParkedException(string reason, IReadOnlyList<string> runIds, int? retryAfterMs)
            : base("the appliance parked this task (" + reason + ")")
        {
            Reason = reason; RunIds = runIds; RetryAfterMs = retryAfterMs;
        }

        public string Reason { get; }
        public IReadOnlyList<string> RunIds { get; }
        public int? RetryAfterMs { get; }

        public static ParkedException From(JObject payload, int? retryAfterMs)
        {
            var ids = (payload?["run_ids"] as JArray ?? new JArray()).Select(Str)
                .Concat(new[] { Str(payload?["run_id"]), Str(payload?["loop_run_id"]) })
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            return new ParkedException(Str(payload?["reason"]), ids, retryAfterMs);
        }
    }

    /// The appliance did not take the request for 3 minutes since it first failed to.
    internal sealed class StillDownException : Exception
    {
        public StillDownException(string label, DateTime since, int? status)
            : base(label + ": the appliance did not answer for 3 minutes (last: " + (status != null ? "HTTP " + status : "no connection") + ")")
        {
            Label = label; Since = since; Status = status;
        }

        public string Label { get; }
        public DateTime Since { get; }
        public int? Status { get; }
    }

    /// A retry would have gone out under another account's token, so it was not sent.
    internal sealed class AccountChangedException : Exception
    {
        public AccountChangedException(string label)
            : base(label + ": the account signed in here changed, so the request was not sent again")
        {
            Label = label;
        }

        public string Label { get; }
    }

    /// The server refused a request with this status.
    internal sealed class HttpStatusException : Exception
    {
        public HttpStatusException(string message, int status) : base(message) { Status = status; }

        public int Status { get; }
    }
}

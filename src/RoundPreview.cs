using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static BrariBex.VisualStudio.ChatController;

namespace BrariBex.VisualStudio
{
    /// While a model round is awaited, the run's token events are followed as a preview of its answer.
    internal static class RoundPreview
    {
        /// Lists the runs, attaches to this one while it is live and hands each token to onToken, until
        /// the run is gone or done, stop() says so, or ct is cancelled. Never throws.
        internal static async Task FollowAsync(string runId, Func<CancellationToken, Task<ValueTuple<int, JToken>>> listRuns,
            Func<string, Func<LoopEvent, Task>, CancellationToken, Task> attach, Action<JToken> onToken,
            Func<bool> stop, CancellationToken ct)
        {
            while (true)
            {
                try
                {
                    if (ct.IsCancellationRequested || stop()) return;
                    var listed = await listRuns(ct).ConfigureAwait(false);
                    var row = ((listed.Item2 as JObject)?["runs"] as JArray ?? listed.Item2 as JArray)?.OfType<JObject>()
                        .FirstOrDefault(r => Str(r["run_id"]) == runId || Str(r["loop_run_id"]) == runId);
                    if (listed.Item1 == 200 && (row == null || row["done"]?.Type == JTokenType.Boolean && (bool)row["done"])) return;
                    var state = Str(row?["state"]);
                    if (listed.Item1 != 200 || state != null && state != "live") await Task.Delay(1000, ct).ConfigureAwait(false);
                    else await attach(Str(row["loop_run_id"]) ?? Str(row["run_id"]), ev =>
                    {
                        if (ev.Kind == "token" && !stop()) onToken(ev.Payload);
                        return Task.CompletedTask;
                    }, ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    await Recovery.Sleep(1000, ct).ConfigureAwait(false);
                }
            }
        }
    }
}

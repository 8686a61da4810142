using System;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public sealed partial class ChatController
    {
        // The first /model_wait poll waits this long, so a short wait never shows the line; later polls follow at the second.
        private const int ModelWaitFirstMs = 4000;
        private const int ModelWaitEveryMs = 3000;

        // The attach stream's "Reattached at N" notice: group 1 is the buffer position the replay resumes from.
        private static readonly Regex ReattachedHead = new Regex(@"^\s*Reattached\b[^0-9]*([0-9]{1,9})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// True when the run is gone, stopped or cancelled (an account switch cancels without a stop).
        private static bool ReportStopIfRequested(RunState run)
        {
            if (run != null && !run.StopRequested && !run.Cts.IsCancellationRequested) return false;
            Log.Write("ride-out: the run was stopped — no longer looking for it");
            return true;
        }

        /// An approval or answer was not delivered: the panel goes back to where it was before the click,
        /// showing the card the run still holds, or ending the run when it holds none.
        private void ContinueWhiteboard(string conv)
        {
            var run = RunFor(conv);
            if (run?.Pending != null) PostTo(conv, new { type = "pending", approval = run.Pending });
            else if (run?.Question != null) PostTo(conv, new { type = "question", question = run.Question });
            else if (run?.Offer != null) PostTo(conv, new { type = "resumeOffer", runId = run.Offer });
            else
            {
                if (run != null) EndRun(conv);
                PostTo(conv, new { type = "done" });
            }
        }

        /// The outcome of one ride-out step: result, offer, stopped, error, gone, or "again" within the ride-out.
        internal sealed class RideNext
        {
            public string Kind, RunId, Message, ErrorId, Via, Cause;
            public JObject Data;
            public bool Bare, Restart;
            public ParkedException Parked;
            public int? Pause;

            public static RideNext Of(string kind) => new RideNext { Kind = kind };

            public static RideNext Gone(bool restart, string cause) => new RideNext { Kind = "gone", Restart = restart, Cause = cause };

            public static RideNext Again(bool restart, ParkedException parked, int? retryMs) =>
                new RideNext { Kind = "again", Restart = restart, Parked = parked, Pause = retryMs };

            public static RideNext AccountChanged() => new RideNext { Kind = "error",
                Message = "Stopped: the account signed in here is not the one that started this task, so it was not continued." };

            public static string LoginFor(RunState run) => LoginFor(run?.Token, run?.Account);

            /// The stored token when it is the run's own or the same account's refresh; null when signed out
            /// or another account signed in.
            public static string LoginFor(string token, string account)
            {
                string current;
                try { current = TokenStore.Get(); }
                catch { return token; }
                return current == token || !string.IsNullOrEmpty(current) && account != null && AccountOf(current) == account
                    ? current : null;
            }
        }

        /// Why a ride-out starts.
        internal sealed class Trouble
        {
            public bool Restart;
            public ParkedException Parked;
            public string Cause, Resume;
            public DateTime? Since;
        }

        /// A working run defers an expired or refused sign-out until the last run stops.
        internal sealed class SignOutHold
        {
            private readonly object _gate = new object();
            private string _held;
            private int _working;

            public bool Held { get { lock (_gate) return _held != null; } }
            public int Working { get { lock (_gate) return _working; } }

            public void RunStarted() { lock (_gate) _working++; }

            public bool RunStopped(out string held)
            {
                lock (_gate)
                {
                    if (_working > 0) _working--;
                    held = _working == 0 ? _held : null;
                    if (held != null) _held = null;
                    return held != null;
                }
            }

            public bool Hold(string token)
            {
                lock (_gate)
                {
                    if (_working == 0 || string.IsNullOrEmpty(token)) return false;
                    _held = token;
                    return true;
                }
            }
        }

        /// The waiting line of a round awaited while the model is busy: shown while the appliance says it
        /// waits, taken down once when it stops waiting or the round ends.
        internal sealed class ModelWaitWatch
        {
            private readonly CancellationTokenSource _cts;
            private readonly Action<bool, int> _say;
            private bool _shown, _ended;

            public ModelWaitWatch(CancellationToken runToken, Action<bool, int> say)
            {
                _cts = CancellationTokenSource.CreateLinkedTokenSource(runToken);
                Token = _cts.Token;
                _say = say;
            }

            public CancellationToken Token { get; }

            public void Say(bool waiting, int waitedS)
            {
                lock (_cts)
                {
                    if (_ended || !waiting && !_shown) return;
                    _shown = waiting;
                    _say(waiting, waitedS);
                }
            }

            public void End()
            {
                lock (_cts)
                {
                    if (_ended) return;
                    _ended = true;
                    _cts.Cancel();
                    if (_shown) _say(false, 0);
                    _cts.Dispose();
                }
            }
        }
    }
}

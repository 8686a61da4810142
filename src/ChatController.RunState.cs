using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public sealed partial class ChatController
    {
        /// <summary>One agent run of one conversation: its stop switch, its ids, the card it waits on and the tool rounds it sent.</summary>
        internal sealed class RunState
        {
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            public string RunId;
            public readonly List<string> AltIds = new List<string>();
            public string Mode;
            public bool Supervisor;
            public string Token;
            public string Account;
            public JObject Meta;
            public JToken Pending;
            public JObject Question;
            public string Offer;
            public volatile bool Streaming;
            public volatile bool StopRequested;
            public bool FinalSeen;
            public int SeenInBuffer;
            // Follow-ups sent mid-run; also the lock for Waiting and Taken.
            public readonly List<JObject> Waiting = new List<JObject>();
            public readonly HashSet<string> Taken = new HashSet<string>();
            public readonly List<string> PausesAsked = new List<string>();
            public readonly List<string> Reposted = new List<string>();
            // Announcements already shown for this run.
            public readonly List<Announcement> Said = new List<Announcement>();
            public readonly Dictionary<string, Round> Rounds = new Dictionary<string, Round>(StringComparer.Ordinal);
            public string LastRound;
            public readonly HashSet<string> Handled = new HashSet<string>(StringComparer.Ordinal);

            public void Handle(string id)
            {
                if (string.IsNullOrEmpty(id)) return;
                lock (this) Handled.Add(id);
            }
        }

        /// <summary>One tool round as it was first sent, kept so a repost sends exactly the same.</summary>
        internal sealed class Round
        {
            public string RequestId;
            public IDictionary<string, ToolResult> Results;
            public string Mode;
            public object Context;
            public bool? Supervisor;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// Pure helpers for the confirmed-announcement chat timeline:
    /// pull the announcement array out of a daemon response, and weave announcements
    /// interleaved with the day's thoughts — in trace order, announced actions first.
    /// </summary>
    internal static class Announcements
    {
        /// <summary>The `announcements` array from a daemon response, in order. Empty when absent.</summary>
        public static List<Announcement> From(JObject resp)
        {
            var list = new List<Announcement>();
            // A missing or non-array announcements field returns an empty list.
            if (!(resp?["announcements"] is JArray arr)) return list;
            foreach (var token in arr)
            {
                if (!(token is JObject o)) continue;
                var kind = o["kind"];
                // Entries without a non-empty string kind are dropped, so every result has a
                // usable Kind.
                if (kind == null || kind.Type != JTokenType.String) continue;
                var k = (string)kind;
                if (string.IsNullOrEmpty(k)) continue;
                list.Add(new Announcement { Kind = k, Payload = o["payload"] });
            }
            return list;
        }

        /// <summary>
        /// Group a daemon response's announcements under the trace rows they are announced from,
        /// in order, with the announced (pre-decided) actions leading a duo.
        /// <paramref name="from">Index of the first trace row to display (rows above are already
        /// shown or intentionally skipped).</paramref>
        /// <paramref name="said">Announcements already rendered — a duo's step is decided once and
        /// follow-ups keep repeating it; those appear only once.</paramref>
        /// Rows with no announcements still yield their think line; rows past the end of the trace
        /// (e.g. followup actions for the final step, which adds no trace row) are flushed last, so
        /// nothing is lost. Pure: no UI access, no mutation of its inputs.
        /// </summary>
        public static List<Announcement> InTrace(JObject resp, int from, List<Announcement> said)
        {
            var items = new List<Announcement>();
            var followups = new Queue<Announcement>();
            var siteless = new List<Announcement>();
            // The response's own announcements, less those already said (a null said is treated
            // as empty).
            foreach (var a in From(resp).Where(n => said == null
                || !said.Any(s => s.Kind == n.Kind && JToken.DeepEquals(s.Payload, n.Payload))))
            {
                if (a.Kind == "followup") followups.Enqueue(a);
                else siteless.Add(a);
            }

            var trace = resp?["trace"] as JArray;
            // A negative from is clamped to 0; a null or non-array trace yields no think lines,
            // only followups then other announcements.
            for (var i = from < 0 ? 0 : from; trace != null && i < trace.Count; i++)
            {
                // Followups are assumed to arrive sorted by step; one with a later step at the
                // head holds back every followup behind it. A followup whose step is before from
                // is emitted ahead of the first shown row.
                while (followups.Count > 0 && StepOf(followups.Peek()) <= i)
                    items.Add(followups.Dequeue());
                if (trace[i] is JObject row)
                {
                    var thought = row["thought"];
                    var t = thought != null && thought.Type == JTokenType.String
                        ? ((string)thought).Trim() : string.Empty;
                    if (t.Length > 0)
                    {
                        var ms = row["ms"];
                        items.Add(new Announcement
                        {
                            Kind = "think",
                            Payload = new JObject
                                { ["thought"] = t, ["ms"] = ms != null && ms.Type == JTokenType.Integer ? (int)ms : 0 },
                        });
                    }
                }
            }
            while (followups.Count > 0) items.Add(followups.Dequeue());
            items.AddRange(siteless);
            return items;
        }

        /// <summary>The step an action announcement is announced from; siteless when it has no usable step.</summary>
        private static int StepOf(Announcement a)
        {
            // A missing, non-integer or non-object payload maps to int.MaxValue, so the followup
            // never passes the per-row check and lands after every row.
            var s = (a.Payload as JObject)?["step"];
            return s != null && s.Type == JTokenType.Integer ? (int)s : int.MaxValue;
        }
    }
}

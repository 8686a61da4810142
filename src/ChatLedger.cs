/*
 * Pulls tool-call claims out of a run's assistant messages, turns a stream frame's approval or
 * question card into a standalone object, and keeps an append-only journal of tool calls.
 * CallJournal is written in two steps per call, Intent when the call is taken up and Done when it
 * finishes, and Find reads the file back to report the furthest step on record for a call id. Both
 * the journal and the claim reader swallow bad input and return empty or inert results instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    /// <summary>The tool steps a run's assistant messages claim to have done.</summary>
    internal static class ChatLedger
    {
        /// <summary>
        /// One tool call named by one assistant message; any of its fields may be null when the
        /// message lacks that key.
        /// </summary>
        internal sealed class Claim
        {
            public string MessageId;
            public string CallId;
            public string Tool;
        }

        /// <summary>
        /// One claim per tool call of each assistant message, from an array of messages or
        /// <c>{messages:[…]}</c>. An unknown shape gives none; never throws.
        /// </summary>
        public static IReadOnlyList<Claim> ClaimPreimages(JToken messages)
        {
            var claims = new List<Claim>();
            // Accepts a bare array or an object wrapping it under "messages"; anything else yields
            // the empty list.
            var list = messages as JArray ?? (messages as JObject)?["messages"] as JArray;
            if (list == null) return claims;
            foreach (var m in list.OfType<JObject>())
            {
                // A role that is missing or not a JSON string is skipped, so only a literal
                // "assistant" string counts.
                if (m["role"]?.Type != JTokenType.String || (string)m["role"] != "assistant") continue;
                // A message without a tool_calls array gives no claims; the call id falls back
                // from "id" to "call_id".
                foreach (var call in (m["tool_calls"] as JArray ?? new JArray()).OfType<JObject>())
                    claims.Add(new Claim { MessageId = ChatController.Str(m["id"]),
                        CallId = ChatController.Str(call["id"]) ?? ChatController.Str(call["call_id"]), Tool = ChatController.Str(call["name"]) });
            }
            return claims;
        }
    }

    /// <summary>An approval or question card as the stream frame carries it, in the shape continuation replies carry it.</summary>
    internal sealed class ChatPending : JObject
    {
        /// <summary>
        /// A null frame gives an empty card.
        /// </summary>
        public ChatPending(JObject frame)
        {
            // The first of pending_approval, pending_question and card that is an object wins;
            // with none, the frame itself is used.
            var card = frame?["pending_approval"] as JObject ?? frame?["pending_question"] as JObject ?? frame?["card"] as JObject;
            // When the frame stands in for the card, its "t" property is left out; values are
            // deep-cloned so edits to either object do not reach the other.
            foreach (var p in (card ?? frame ?? new JObject()).Properties())
                if (card != null || p.Name != "t") Add(p.Name, p.Value.DeepClone());
        }
    }

    public sealed partial class ChatController
    {
        /// <summary>
        /// call-journal.jsonl: an intent line when a tool call is taken up and a done line when it finished, one
        /// JSON object a line, shared by every VS window. A null path gives an inert journal. Never throws.
        /// </summary>
        internal sealed class CallJournal
        {
            /// <summary>
            /// Null or empty makes Append a no-op and Find report no record.
            /// </summary>
            private readonly string _path;
            /// <summary>
            /// Milliseconds since the Unix epoch; injectable so stamps can be fixed.
            /// </summary>
            private readonly Func<long> _clock;
            /// <summary>
            /// Serializes appends made through this instance; the file itself is opened with shared
            /// read and write.
            /// </summary>
            private readonly object _gate = new object();
            /// <summary>
            /// Set after the first failure so only one error per journal reaches the log.
            /// </summary>
            private bool _told;

            public CallJournal(string path, Func<long> clock)
            {
                _path = path;
                _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }

            internal sealed class Entry
            {
                [JsonProperty("kind")] public string Kind;
                [JsonProperty("at")] public long At;
                [JsonProperty("conv")] public string Conv;
                [JsonProperty("run_id")] public string RunId;
                [JsonProperty("request_id")] public string RequestId;
                [JsonProperty("call_id")] public string CallId;
                [JsonProperty("tool")] public string Tool;
                [JsonProperty("args_hash")] public string ArgsHash;
                [JsonProperty("data_summary")] public string DataSummary;
                /// <summary>
                /// Only done lines set this; intent lines leave it null, and nulls are not written.
                /// </summary>
                [JsonProperty("success")] public bool? Success;
            }

            public void Intent(string conv, string runId, string requestId, string callId, string tool, JObject args)
                => Append(new Entry { Kind = "intent", Conv = conv, RunId = runId, RequestId = requestId, CallId = callId, Tool = tool,
                    ArgsHash = CapVerify.ArgsHash(args), DataSummary = Summary(args) });

            /// <summary>
            /// The outcome is clipped to 200 characters.
            /// </summary>
            public void Done(string conv, string runId, string requestId, string callId, string tool, bool success, string outcome)
                => Append(new Entry { Kind = "done", Conv = conv, RunId = runId, RequestId = requestId, CallId = callId, Tool = tool,
                    Success = success, DataSummary = Clip(outcome) });

            /// <summary>The latest done line for the call, else its latest intent line, else no record.</summary>
            public JournalSource Find(string callId, out Entry entry)
            {
                Entry done = null, intent = null;
                try
                {
                    // Reading with FileShare.ReadWrite lets the scan run while another writer is
                    // appending.
                    if (!string.IsNullOrEmpty(_path) && !string.IsNullOrEmpty(callId) && File.Exists(_path))
                        using (var r = new StreamReader(new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
                            for (string line; (line = r.ReadLine()) != null;)
                            {
                                Entry e;
                                // A malformed or partly written line is skipped rather than ending
                                // the scan.
                                try { e = JsonConvert.DeserializeObject<Entry>(line, ReadSettings); } catch { continue; }
                                if (e?.CallId != callId) continue;
                                // Later lines overwrite earlier ones, so the last line of each
                                // kind wins.
                                if (e.Kind == "done") done = e; else if (e.Kind == "intent") intent = e;
                            }
                }
                catch (Exception ex) { Tell(ex); }
                entry = done ?? intent;
                // Done outranks intent regardless of order: intent, done, then a second intent for
                // the same call still reports Done.
                return done != null ? JournalSource.Done : intent != null ? JournalSource.Intent : JournalSource.NoRecord;
            }

            /// <summary>
            /// Keeps a date-like string value as written instead of parsing it as a date.
            /// </summary>
            private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

            private void Append(Entry e)
            {
                if (string.IsNullOrEmpty(_path)) return;
                try
                {
                    // The stamp is taken at append time, not when the entry was built.
                    e.At = _clock();
                    var line = JsonConvert.SerializeObject(e, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }) + "\n";
                    lock (_gate)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_path));
                        using (var f = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            // The whole line goes out in a single write.
                            var bytes = Encoding.UTF8.GetBytes(line);
                            f.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception ex) { Tell(ex); }
            }

            private void Tell(Exception ex)
            {
                if (_told) return;
                _told = true;
                Log.Write("call journal: " + ex.Message);
            }

            // Argument names with their short values; file contents and patches only by their length.
            private static string Summary(JObject args)
                => Clip(string.Join(", ", (args ?? new JObject()).Properties().Select(p =>
                    p.Name + "=" + (p.Name == "content" || p.Name == "patch" ? "<" + p.Value.ToString().Length + " chars>"
                        : p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None)))));

            /// <summary>
            /// Null passes through; longer text keeps 200 characters plus an ellipsis.
            /// </summary>
            private static string Clip(string s) => s == null || s.Length <= 200 ? s : s.Substring(0, 200) + "…";
        }
    }
}

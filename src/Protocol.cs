/*
 * Declares the JSON shapes exchanged with the backend loop and the plain objects used around
 * capability-token checks. LoopRequest and its LoopContext are serialized by Newtonsoft.Json under
 * snake_case names. Members marked NullValueHandling.Ignore are left out when null, while the rest
 * are always written. TranscriptCapability decides whether server-side transcripts apply by
 * comparing a normalized backend URL and an exact account name against what was recorded.
 * Responses arrive as LoopEvent items with untyped payloads, ToolResult observations and BoxKey
 * signing-key details.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// JSON request/response shapes for the loop protocol. The JsonPropertyAttribute names pin the
    /// wire format (the property names below are the contract).
    /// </summary>
    public sealed class LoopRequest
    {
        /// <summary>
        /// There is no NullValueHandling here, so an unset message is sent as JSON null rather than
        /// omitted.
        /// </summary>
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("supervisor_mode")] public bool SupervisorMode { get; set; } = false;
        /// <summary>
        /// These defaults go on the wire whenever callers leave the properties untouched: 8
        /// iterations, "ask" mode and verbose output.
        /// </summary>
        [JsonProperty("max_iterations")] public int MaxIterations { get; set; } = 8;
        [JsonProperty("model", NullValueHandling = NullValueHandling.Ignore)] public string Model { get; set; }
        [JsonProperty("approval_mode")] public string ApprovalMode { get; set; } = "ask";
        [JsonProperty("verbose")] public bool Verbose { get; set; } = true;
        [JsonProperty("images", NullValueHandling = NullValueHandling.Ignore)] public string[] Images { get; set; }

        [JsonProperty("response_format", NullValueHandling = NullValueHandling.Ignore)] public string ResponseFormat { get; set; }
        [JsonProperty("context", NullValueHandling = NullValueHandling.Ignore)] public LoopContext Context { get; set; }

        // Local tool delegation.
        [JsonProperty("client_tools")] public bool ClientTools { get; set; } = true;
        [JsonProperty("client_machine_tools", NullValueHandling = NullValueHandling.Ignore)]
        public string[] ClientMachineTools { get; set; } = LocalToolExecutor.MachineTools.ToArray();
        [JsonProperty("client_os")] public string ClientOs { get; set; } = "windows";
        [JsonProperty("client_turn_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ClientTurnId { get; set; }
        [JsonProperty("parent_turn_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentTurnId { get; set; }
        [JsonProperty("conversation_start", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ConversationStart { get; set; }

    }

    public sealed class TranscriptCapability
    {
        /// <summary>
        /// Url is normalized once here, so Allows only has to normalize the candidate.
        /// </summary>
        public TranscriptCapability(string url, string account, bool advertised) { Url = Norm(url); Account = account; Advertised = advertised; }
        public string Url { get; }
        public string Account { get; }
        public bool Advertised { get; }
        /// <summary>
        /// Only an integer token equal to 1 counts: "1", 1.0, true or a missing key all give false,
        /// and so does a null features object.
        /// </summary>
        public static bool From(JObject features) => features?["server_transcript"] is JToken t && t.Type == JTokenType.Integer && (long)t == 1L;
        public bool Allows(string url, string account) => Advertised && !string.IsNullOrEmpty(account) && account == Account && Norm(url) == Url;
        /// <summary>
        /// Null becomes empty, and surrounding whitespace, trailing slashes and letter case are
        /// removed before comparison.
        /// </summary>
        static string Norm(string url) => (url ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();
    }

    public sealed class LoopContext
    {
        [JsonProperty("cwd", NullValueHandling = NullValueHandling.Ignore)] public string Cwd { get; set; }
        [JsonProperty("project_key", NullValueHandling = NullValueHandling.Ignore)] public string ProjectKey { get; set; }
        [JsonProperty("conversation_id", NullValueHandling = NullValueHandling.Ignore)] public string ConversationId { get; set; }
        [JsonProperty("project_rules", NullValueHandling = NullValueHandling.Ignore)] public string ProjectRules { get; set; }
        /// <summary>Extension capabilities sent to the backend.</summary>
        [JsonProperty("client_caps", NullValueHandling = NullValueHandling.Ignore)] public string[] ClientCaps { get; set; }
        /// <summary>
        /// A plain bool without null handling, so cap_enforcement is always sent, as false when
        /// unset.
        /// </summary>
        [JsonProperty("cap_enforcement")] public bool CapEnforcement { get; set; }
    }

    /// <summary>Client capability wire values.</summary>
    public static class ClientCapabilities
    {
        /// <summary>
        /// Returns a new array on each call, so callers cannot change the shared list.
        /// </summary>
        public static string[] All => new[] { "resume_v1", "redelivery_v1", "privileged_ask_v1", "ask_user_v1", "approval_mode_v1", "outside_write_v1" };
        /// <summary>
        /// Assigning to object[] makes the call bind to the params object[] constructor, giving one
        /// JSON string item per capability.
        /// </summary>
        public static JArray Json { get { object[] caps = All; return new JArray(caps); } }
    }

    /// <summary>One step in the loop's events[] array.</summary>
    public sealed class LoopEvent
    {
        [JsonProperty("kind")] public string Kind { get; set; }
        // Payload is intentionally untyped — the same kind emits different fields.
        [JsonProperty("payload")] public JToken Payload { get; set; }
    }

    public sealed class ToolResult
    {
        public ToolResult() { }
        public ToolResult(string observation, bool success) { Observation = observation; Success = success; }
        [JsonProperty("observation")] public string Observation { get; set; }
        [JsonProperty("success")] public bool Success { get; set; }
    }

    public sealed class BoxKey
    {
        [JsonProperty("signing")] public bool Signing { get; set; }
        [JsonProperty("key_id")] public string KeyId { get; set; }
        [JsonProperty("public_pem")] public string PublicPem { get; set; }
    }

    public sealed class WorkspaceInfo
    {
        /// <summary>
        /// There are no JsonProperty names here, so if serialized, Newtonsoft uses the property
        /// names as written.
        /// </summary>
        public string Root { get; set; }
        public string ActiveFile { get; set; }
        public string Selection { get; set; }
    }

    public sealed class CapVerifyParams
    {
        public string PubPem { get; set; }
        public string KeyId { get; set; }
        public string Tool { get; set; }
        public JObject Args { get; set; }
        public string RequestId { get; set; }
        public string CallId { get; set; }
        public HashSet<string> SeenNonces { get; set; }
    }

    public sealed class CapResult
    {
        public CapResult() { }
        public CapResult(bool ok, string reason) { Ok = ok; Reason = reason; }
        public bool Ok { get; set; }
        public string Reason { get; set; }
    }

    public sealed class ConversationTurn
    {
        public ConversationTurn() { }
        public ConversationTurn(string role, string text) { Role = role; Text = text; }
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        /// <summary>
        /// The turn ids, transcript and run id are optional and left out of the JSON when null;
        /// role and text are always written.
        /// </summary>
        [JsonProperty("client_turn_id", NullValueHandling = NullValueHandling.Ignore)] public string ClientTurnId { get; set; }
        [JsonProperty("assistant_turn_id", NullValueHandling = NullValueHandling.Ignore)] public string AssistantTurnId { get; set; }
        [JsonProperty("transcript", NullValueHandling = NullValueHandling.Ignore)] public string Transcript { get; set; }
        [JsonProperty("user_turn_id", NullValueHandling = NullValueHandling.Ignore)] public string UserTurnId { get; set; }
        [JsonProperty("transcript_mode", NullValueHandling = NullValueHandling.Ignore)] public string TranscriptMode { get; set; }
        [JsonProperty("run_id", NullValueHandling = NullValueHandling.Ignore)] public string RunId { get; set; }

    }
}

// TEMPORARY: empty declarations so the compiler reports every body error. Each owner moves its type into its real file and deletes the line here.
using System;
using Newtonsoft.Json.Linq;
namespace BrariBex.VisualStudio
{
    // package area
    public sealed class ChatToolWindow : Microsoft.VisualStudio.Shell.ToolWindowPane { }
    internal static class TokenStore { }
    internal static class EndpointSensor { }
    // recovery area
    internal static class Recovery { }
    internal sealed class RecoveryDecision { }
    internal sealed class ParkedException : Exception { }
    internal sealed class StillDownException : Exception { }
    internal sealed class AccountChangedException : Exception { }
    internal sealed class HttpStatusException : Exception { }
    internal static class RoundPreview { }
    // run-loop area
    internal sealed class LocalToolExecutor { }
    internal static class ChatLedger { }
    internal sealed class ChatPending : JObject { public ChatPending(JObject frame) { } }
    public sealed partial class ChatController
    {
        // package area
        internal sealed class StoredConversation { }
        // recovery area
        internal sealed class RideNext { }
        internal sealed class Trouble { }
        internal sealed class SignOutHold { }
        internal sealed class ModelWaitWatch { }
        // run-loop area
        internal sealed class RunState { }
        internal sealed class Round { }
        internal sealed class CallJournal { }
    }
}

// TEMPORARY: empty declarations so the compiler reports every body error. Each owner moves its type into its real file and deletes the line here.
using System;
using Newtonsoft.Json.Linq;
namespace BrariBex.VisualStudio
{
    // package area
    // run-loop area
    public sealed partial class ChatController
    {
        // package area
        // run-loop area
    }
}

namespace BrariBex.VisualStudio
{
    /// <summary>Where the journal line that tagged a chat message came from.</summary>
    public enum JournalSource
    {
        /// <summary>A completed record (kind=done), written once the step finished.</summary>
        Done,

        /// <summary>
        /// A live intent record (kind=intent), written the instant the model emitted the tool call
        /// — when Done never arrived (backgrounded, killed, or still in flight). <c>DataSummary</c>
        /// is the raw argument summary, not an execution outcome.
        /// </summary>
        Intent,

        /// <summary>
        /// Neither done nor intent — there's no record at all. Callers treat the claim as unverified.
        /// </summary>
        NoRecord
    }
}

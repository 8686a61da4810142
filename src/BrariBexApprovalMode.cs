namespace BrariBex.VisualStudio
{
    /// <summary>
    /// How the tool decides whether to run an action the AI model proposes.
    /// </summary>
    public enum BrariBexApprovalMode
    {
        /// <summary>
        /// Ask the user before any action. The default.
        /// </summary>
        Ask = 0,

        /// <summary>
        /// Run proposed actions without asking.
        /// </summary>
        Auto = 1
    }
}

/*
 * Holds compile-time string constants that serve as key names. Each value is spelled exactly like
 * its own identifier.
 */
namespace QStatProcessor
{
    internal static class AgentCounter
    {
        /// <summary>
        /// These are const, so their values are copied into each caller at build time, and changing
        /// one means rebuilding every user in the assembly.
        /// </summary>
        internal const string TotalCallsServiced = "TotalCallsServiced";
        internal const string TotalTalkTime = "TotalTalkTime";
        internal const string TotalTimesRefused = "TotalTimesRefused";
        internal const string LastLogInUtc = "LastLogInUtc";
        internal const string LastLogOutUtc = "LastLogOutUtc";
        internal const string QueueCallUID = "QueueCallUID";
        internal const string PollingCallUID = "PollingCallUID";
        /// <summary>
        /// This and TotalCallsServiced share their strings with the matching QueueCounter
        /// constants.
        /// </summary>
        internal const string TotalCallsEscalated = "TotalCallsEscalated";
        internal const string TotalLoggedInTime = "TotalLoggedInTime";
        internal const string TotalTimesCallExpired = "TotalTimesCallExpired";
        internal const string TotalTimesDialed = "TotalTimesDialed";
        internal const string DialedNumber = "DialedNumber";
    }
}

/*
 * Holds compile-time string constants used as key names, each spelled like its own identifier. The
 * names fall into keys prefixed Cur, keys prefixed Total, and the single LongestWaitingTime.
 */
namespace QStatProcessor
{
    internal static class QueueCounter
    {
        internal const string CurCallsWaiting = "CurCallsWaiting";
        internal const string CurCallsPolling = "CurCallsPolling";
        internal const string CurCallsServicing = "CurCallsServicing";
        internal const string TotalCallsIn = "TotalCallsIn";
        internal const string TotalCallsDroppedInWait = "TotalCallsDroppedInWait";
        internal const string TotalCallsDroppedInPoll = "TotalCallsDroppedInPoll";
        internal const string TotalCallbacksRequested = "TotalCallbacksRequested";
        internal const string TotalAgentCallsExpired = "TotalAgentCallsExpired";
        /// <summary>
        /// TotalCallsServiced and TotalCallsEscalated have the same values as their AgentCounter
        /// namesakes, so in one keyed collection the two sets would collide on these keys.
        /// </summary>
        internal const string TotalCallsServiced = "TotalCallsServiced";
        internal const string TotalNoAgentsEnded = "TotalNoAgentsEnded";
        internal const string TotalServicingTime = "TotalServicingTime";
        internal const string TotalWaitingTime = "TotalWaitingTime";
        /// <summary>
        /// This is the only key with neither a Cur nor a Total prefix.
        /// </summary>
        internal const string LongestWaitingTime = "LongestWaitingTime";
        internal const string TotalCallsAbandoned = "TotalCallsAbandoned";
        internal const string TotalCallsReachedMaxTime = "TotalCallsReachedMaxTime";
        internal const string TotalUserRequestedEnd = "TotalUserRequestedEnd";
        internal const string TotalTransfersFailed = "TotalTransfersFailed";
        /// <summary>
        /// CurCallsRepolling sits among Total keys rather than with the Cur keys above. Field order
        /// carries no meaning for const values, so new keys can go anywhere.
        /// </summary>
        internal const string CurCallsRepolling = "CurCallsRepolling";
        internal const string TotalAgentsDialed = "TotalAgentsDialed";
        internal const string TotalAgentsRefused = "TotalAgentsRefused";
        internal const string TotalCallbacksServiced = "TotalCallbacksServiced";
        internal const string TotalCallbacksFailed = "TotalCallbacksFailed";
        internal const string TotalCallsEscalated = "TotalCallsEscalated";
    }   
}

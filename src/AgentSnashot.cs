/*
 * Holds one agent's state in one queue: call counters, login and logout times, the current call
 * IDs and whether the agent is logged in to that queue. Counters start at zero and times at
 * DateTime.MinValue, and the constructor copies name, external number and login flags from the
 * AgentData registered for the agent ID. AgentData later flips IsLoggedIn or refreshes name,
 * number and the logged-in-to-all flag, then passes the snapshot to SendAgSnapshotUp.
 */
using System;
using TCX.Configuration;

namespace QStatProcessor
{
    public class AgentSnashot
    {
        private long _servicedCalls; 
        private double _totalTalkTime; 
        private long _droppedCalls; 
        private DateTime _lastLogInUtc; 
        private DateTime _lastLogOutUtc;
        /// <summary>
        /// Defaults to true, so the snapshot counts as logged in if the constructor's lookup
        /// throws.
        /// </summary>
        private bool _isLoggedIn = true;
        private int _agId; 
        private int _qID;

        public AgentSnashot(int qID, int agID)
        {
            _servicedCalls = 0;
            _totalTalkTime = 0;
            _droppedCalls = 0;
            _lastLogInUtc = DateTime.MinValue;
            _lastLogOutUtc = DateTime.MinValue;
            _agId = agID;
            _qID = qID;
            PollingCallID = QueueCallID = null;
            try
            {
                // Without AgentData the agent counts as logged in with no name or number; if the
                // lookup throws, the error is logged and the field defaults remain.
                AgentData data = QueueStatProcessor.Root.GetAgentData(agID);
                if (data != null)
                {
                    _isLoggedIn = data.IsAgentLoggedInQ(qID);
                    Name = data.Name;
                    ExternalAgentNo = data.ExternalAgentNo;
                    IsExternalAgent = data.IsExternalAgent;
                    IsloggedInAllQueus = data.QStatus == QueueStatusType.LoggedIn;
                }
                else
                {
                    _isLoggedIn = true;
                    Name = null;
                    ExternalAgentNo = null;
                    IsExternalAgent = false;
                    IsloggedInAllQueus = false;
                }
            }
            catch (Exception _ex)
            {
                Utilities.PrintLogMess(string.Format(@"An error occurred while checking if agent: {0} 
                        is logged in queue:{1}", agID, qID), QStatLogLevel.Error);
                Utilities.PrintException(_ex);
            }
        }

        #region Properties
        
        public long ServicedCalls
        {
            get => _servicedCalls;
            internal set => _servicedCalls = value;
        }

        public double TotalTalkTime
        {
            get => _totalTalkTime;
            internal set => _totalTalkTime = value;
        }

        public long DroppedCalls
        {
            get => _droppedCalls;
            internal set => _droppedCalls = value;
        }

        public DateTime LastLogInUtc
        {
            get => _lastLogInUtc;
            internal set => _lastLogInUtc = value;
        }

        public DateTime LastLogOutUtc
        {
            get => _lastLogOutUtc;
            internal set => _lastLogOutUtc = value;
        }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            internal set => _isLoggedIn = value;
        }

        public string QueueCallID { get; internal set; }
        public string PollingCallID { get; internal set; }

        /// <summary>
        /// Resolved through QueueStatProcessor.Root on every access, as is Queue below; either may
        /// be null, which ToString handles by printing the raw ID.
        /// </summary>
        public Extension AgentExt => QueueStatProcessor.Root.GetAgent(_agId);

        public Queue Queue => QueueStatProcessor.Root.GetQueue(_qID);

        public int AgentID => _agId;

        public int QueueID => _qID;

        // This should never be null since the extensions/external lines were not deleted!
        public string Name { get; internal set; }

        public string ExternalAgentNo { get; internal set; }

        // If the agent is logged in all queues, use this to ignore queue login events
        public bool IsloggedInAllQueus { get; internal set; }

        // Is it a local extension or external line?
        public bool IsExternalAgent { get; set; }
         #endregion
        
        // Useful for debugging
        public override string ToString()
        {
            return string.Format("Agent Snapshot[{0}, {1}]; Answered Calls: {2}, Total Talk Time: {3}, Dropped Calls: {4}", 
                (Queue != null ? Queue.Number : _qID.ToString()),
                (AgentExt != null ? AgentExt.Number : _agId.ToString()),
                _servicedCalls, 
                _totalTalkTime, 
                _droppedCalls
            );
        }

        /// <summary>
        /// Hashes by agent ID only, so one agent's snapshots in different queues share a hash code.
        /// </summary>
        public override int GetHashCode() => _agId;
    }
}

/*
 * Tracks one agent extension's queue login state and keeps three copies of it in step: the
 * comma-separated queue numbers stored in the extension's LOGGED_IN_QUEUES property, an in-memory
 * cache of that string, and a set of queue IDs. Queue membership and per-queue login events arrive
 * through the internal operations. Each takes the object's lock, edits the set and string, and
 * writes the property back through UpLoggedInQueues. ChekUpAgData polls the extension for name,
 * external number, property or global status changes made elsewhere and pushes the differences
 * into the per-queue agent snapshots held by QueueStatProcessor.Root. Queue and agent IDs are
 * GetHashCode values of the configuration objects, and those IDs key the snapshot dictionaries.
 */
using System;
using QStatProcessor.SafeCollections;
using TCX.Configuration;

namespace QStatProcessor
{
    public class AgentData
    {
        public const string LoggedInQueuesPropName = "LOGGED_IN_QUEUES";
        public const string LoggedInQueuesPropDescr = "The list with all the queues where the agent is logged in";
        private const string ExternalAgPropName = "EXTERNALAGENT_NUMBER";
        /// <summary>
        /// The extension's hash code taken at construction; it is the inner key used to find this
        /// agent's snapshot in QIdToAgIDToAgSnapshot.
        /// </summary>
        int _id;
        Extension _sysExt; 
        string _agentID;
        /// <summary>
        /// Cached global queue status, set in the constructor and afterwards only in
        /// CheckUpGlobalQStatus, so a mismatch with Agent.QueueStatus reveals a change made outside
        /// this class.
        /// </summary>
        QueueStatusType _qStatus;
        /// <summary>
        /// Serializes the internal operations and ChekUpAgData so the ID set, the cached string and
        /// the property are edited as one step; the sets' own locks cover only single calls.
        /// </summary>
        object _lockObj;
        /// <summary>
        /// Three states: null means globally logged in with no per-queue list, so every parent
        /// queue counts as logged in; empty means logged in to none; otherwise a comma-separated
        /// list of queue numbers as stored in the property.
        /// </summary>
        string _loggedInQStr;
        /// <summary>
        /// IDs of the queues in the explicit list, resolved from the numbers in the string; a
        /// number that resolves to no DN stays in the string but has no ID here.
        /// </summary>
        ThreadSafeHashSet<int> _loggedInQueueIDs;
        /// <summary>
        /// IDs of the queues the agent is a member of, logged in or not; login and logout fall back
        /// to this set when the cached string is null.
        /// </summary>
        ThreadSafeHashSet<int> _parentQueues;
        internal int ID => _id;

        /// <summary>
        /// The stored property is read once here to seed the cache; if anything throws, the error
        /// is logged and construction still completes with whatever state was set so far.
        /// </summary>
        public AgentData(Extension agent)
        {
            Agent = agent;
            _qStatus = agent.QueueStatus;
            _id = agent.GetHashCode();
            _parentQueues = new ThreadSafeHashSet<int>();
            _loggedInQueueIDs = new ThreadSafeHashSet<int>();
            _lockObj = new object();
            _loggedInQStr = null;

            try
            {
                // Must run before GetExternalAgentNo and GetAgentName, which both branch on
                // IsExternalAgent; an external agent is recognised by the mere presence of its
                // external-number property.
                IsExternalAgent = agent.GetPropertyByName(ExternalAgPropName) != null;

                ExternalAgentNo = GetExternalAgentNo();
                Name = GetAgentName();
                DNProperty _prop = agent.GetPropertyByName(LoggedInQueuesPropName);
                // A globally logged-out agent is logged in to no queue, so any stored list is
                // stale and is deleted from the extension and saved.
                if (_qStatus == QueueStatusType.LoggedOut)
                {
                    _loggedInQStr = string.Empty;
                    if (_prop != null)
                    {
                        agent.DeleteProperty(_prop.Name);
                        agent.Save();
                    }
                }
                else if (_prop != null)
                {
                    // The trimmed property value becomes the cache and its numbers are resolved
                    // into queue IDs.
                    BuildLoggedInQs(_prop.Value.Trim(), _loggedInQueueIDs);
                }
                else
                {
                    // Logged in but with no stored list: null marks the agent as logged in to
                    // every parent queue.
                    _loggedInQStr = null;
                }
            }
            catch (Exception _ex)
            {
                Utilities.PrintLogMess(string.Format("An error occurred while reading the logged " +
                    "in queues for extension: {0}", agent), QStatLogLevel.Error);
                Utilities.PrintException(_ex);
            }
        }   

        public Extension Agent
        {
            get { return _sysExt; }
            set
            {
                _sysExt = value;
                // The string form is cached for log messages; a null extension gives a null ID.
                _agentID = _sysExt?.ToString();
            }
        }

        public ThreadSafeHashSet<int> ParentQueuesSet => _parentQueues;

        private string LoggedInQStr
        {
            get => _loggedInQStr;
            set => _loggedInQStr = value;
        }

        public bool IsExternalAgent { get; private set; }
        public string ExternalAgentNo { get; private set; }
        public string Name { get; internal set; }
        public QueueStatusType QStatus => _qStatus;

        internal ThreadSafeHashSet<int> LoggedInQueueIds => _loggedInQueueIDs;

		/// <summary>
		/// Hashes as the wrapped extension does, which is the same value stored in _id when the
		/// extension has not been replaced.
		/// </summary>
		public override int GetHashCode()
		{
            if (Agent != null)
            {
                return Agent.GetHashCode();
            }

            return base.GetHashCode();
        }

		#region Agent operations
        /// <summary>
        /// Records a new queue membership; the ID joins the parent set even for a globally
        /// logged-out agent. Only when an explicit list exists is the queue also marked logged in
        /// and the property rewritten; with a null string the agent already counts as logged in to
        /// it. Example: string "801" plus queue 802 gives "801,802"; an empty string gives ",802",
        /// trimmed to "802".
        /// </summary>
        internal void AgAddedAsMemInQ(int qID, string qNo)
        {
            lock (_lockObj)
            {
                try
                {
                    if (!_parentQueues.Contains(qID))
                    {
                        _parentQueues.Add(qID);
                    }
                    
                    Utilities.PrintLogMess(string.Format("Add agent: {0} to queue:{1}",
                        _agentID, qNo), QStatLogLevel.Info);
                    // Agent is already loggedOut in all queues, ignore this event
                    if (_qStatus == QueueStatusType.LoggedOut)
                    {
                        return;
                    }
                    if (_loggedInQStr != null)
                    {
                        if (!_loggedInQueueIDs.Contains(qID))
                        {
                            _loggedInQueueIDs.Add(qID);
                            _loggedInQStr = string.Format("{0},{1}", _loggedInQStr, qNo).Trim(',');
                        }
                        // Called even when the ID was already present, so the property is then
                        // rewritten with an unchanged string.
                        UpLoggedInQueues();
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while agent" +
                        " agent: {0} to members of queue:{1}", _agentID, qNo), QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }

        /// <summary>
        /// Drops a queue membership: the parent entry goes first so it is removed even for a
        /// globally logged-out agent, then the queue number and ID leave the explicit list. The
        /// property is rewritten only when the number was actually found in the string.
        /// </summary>
        internal void RemAgFromQMem(int qID, DN queue)
        {
            lock (_lockObj)
            {
                bool updateLoggedQueues = false;
                try
                {
                    if (_parentQueues.Contains(qID))
                    {
                        _parentQueues.Remove(qID);
                    }

                    // Agent is already loggedOut in all queues, ignore this event
                    if (_qStatus == QueueStatusType.LoggedOut)
                    {
                        return;
                    }
                    updateLoggedQueues = false;
                    Utilities.PrintLogMess(string.Format("remove agent: {0} from queue members:{1}",
                        _agentID, queue), QStatLogLevel.Info);

                    // Queue numbers are matched whole, so removing "12" leaves "123" listed.
                    if (_loggedInQStr != null && queue != null && HasQNo(_loggedInQStr, queue.Number))
                    {
                        _loggedInQStr = ReplaceQNo(_loggedInQStr, queue.Number, null);
                        updateLoggedQueues = true;
                    }

                    // The ID set is trimmed independently of the string, since a number can be in
                    // the string without a matching ID.
                    if (_loggedInQueueIDs.Contains(qID))
                    {
                        _loggedInQueueIDs.Remove(qID);
                    }
                    if (updateLoggedQueues)
                    {
                        UpLoggedInQueues();
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while removing agent:" +
                        " {0} from queue:{1}", _agentID, queue), QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }

        /// <summary>
        /// Logs the agent out of one queue. With a null string the agent was implicitly logged in
        /// everywhere, so the list is made explicit from every parent queue except this one.
        /// Example: parents A, B, C numbered 801, 802, 803; logging out of B gives IDs {A, C} and
        /// string "801,803". A parent missing from qIDToQueue keeps its ID but adds no number.
        /// </summary>
        internal void LogOutAgentFromQ(int qID, string qNo, 
            ThreadSafeDictionary<int, Queue> qIDToQueue)
        {
            lock (_lockObj)
            {
                try
                {
                    // Agent already logged out from all queues, ignore this event
                    if (_qStatus == QueueStatusType.LoggedOut)
                    {
                        Utilities.PrintLogMess(string.Format("Agent: {0} Logged out from " +
                            "all queues. Ignore LogOutAgentFromQ operation", _agentID), QStatLogLevel.Info);
                        return;
                    }
                    Utilities.PrintLogMess(string.Format("Log out agent: {0} from queue: {1}",
                        _agentID, qNo), QStatLogLevel.Info);
                    bool updateProp = true;
                    if (_loggedInQStr == null)
                    {
                        _loggedInQueueIDs.Clear();
                        System.Collections.Generic.List<string> lst = new System.Collections.Generic.List<string>();
                        // Enumeration runs over a copy of the set, so concurrent changes to it do
                        // not disturb the loop.
                        foreach (int qid in _parentQueues)
                        {
                            if (qid != qID)
                            {
                                _loggedInQueueIDs.Add(qid);
                                if (qIDToQueue.ContainsKey(qid))
                                {
                                    lst.Add(qIDToQueue[qid].Number);
                                }
                            }
                        }
                        // Joining an empty list gives an empty string, so an agent whose only
                        // parent queue is qID ends up logged in to none.
                        _loggedInQStr = string.Join(",", lst);
                    }
                    else
                    {
                        if (_loggedInQueueIDs.Contains(qID))
                        {
                            _loggedInQueueIDs.Remove(qID);
                        }
                        if (HasQNo(_loggedInQStr, qNo))
                        {
                            _loggedInQStr = ReplaceQNo(_loggedInQStr, qNo, null);
                        }
                        else
                        {
                            // Nothing changed in the stored list, so the property write is
                            // skipped.
                            updateProp = false;
                        }
                    }
                    if (updateProp)
                    {
                        UpLoggedInQueues();
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while logging out" +
                        " agent: {0} from queue:{1}", _agentID, qNo), QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }

        /// <summary>
        /// Logs the agent in to one queue; ignored while globally logged out. With a null string
        /// the explicit list is built from every parent queue, so it includes qID only if qID is a
        /// parent; otherwise the number is appended unless already listed.
        /// </summary>
        internal void LogInAgToQueue(int qID, string qNo, ThreadSafeDictionary<int, Queue> qIDToQueue)
        {
            lock (_lockObj)
            {
                // Agent already logged out from all queues, ignore this event
                if (_qStatus == QueueStatusType.LoggedOut)
                {
                    Utilities.PrintLogMess(string.Format("Agent: {0} Logged out from all " +
                        "queues. Ignore LogInAgToQueue operation", _agentID), QStatLogLevel.Info);
                    return;
                }
                try
                {
                    Utilities.PrintLogMess(string.Format("Log in agent: {0} to queue: {1}",
                        _agentID, qNo), QStatLogLevel.Info);

                    bool updateProp = true;
                    if (_loggedInQStr == null)
                    {
                        _loggedInQueueIDs.Clear();
                        System.Collections.Generic.List<string> lst = new System.Collections.Generic.List<string>();
                        foreach (int qid in _parentQueues)
                        {
                            _loggedInQueueIDs.Add(qid);
                            if (qIDToQueue.ContainsKey(qid))
                            {
                                lst.Add(qIDToQueue[qid].Number);
                            }
                        }
                        // With no parent queues the result is empty, meaning logged in to none.
                        _loggedInQStr = string.Join(",", lst);
                    }
                    else
                    {
                        if (!_loggedInQueueIDs.Contains(qID))
                        {
                            _loggedInQueueIDs.Add(qID);
                        }

                        // Whole-number test, so "1" is added even when "10" is listed.
                        if (HasQNo(_loggedInQStr, qNo))
                        {
                            // Already listed: the ID is still added above, but the property keeps
                            // its value.
                            updateProp = false;
                        }
                        else
                        {
                            _loggedInQStr = string.Format("{0},{1}", 
                                _loggedInQStr, qNo).Trim(',');
                        }
                    }
                    if (updateProp)
                    {
                        UpLoggedInQueues();
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while logging " +
                        "in agent: {0} to queue:{1}", _agentID, qNo), QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }

        /// <summary>
        /// Polls the extension for changes made elsewhere. Name, external number and global status
        /// changes are pushed to every parent snapshot first. Then the stored property is compared
        /// with the cache: a different value is diffed queue by queue, while a missing property
        /// with a non-empty cache means logged out of all listed queues. The global status is
        /// checked last, so a global login or logout overrides the per-queue results and, on
        /// logout, deletes the property.
        /// </summary>
        internal void ChekUpAgData()
        {
            lock (_lockObj)
            {
                try
                {
                    // Check for name changes
                    string name = GetAgentName();
                    bool sendSnapshotUp = false;
                    // Ckek if the external line number has been modified 
                    var externalAgentNo = GetExternalAgentNo();
                    if (externalAgentNo != ExternalAgentNo)
                    {
                        ExternalAgentNo = externalAgentNo;
                        sendSnapshotUp = true;
                    }

                    // Only flags the snapshot update; _qStatus is adopted later in
                    // CheckUpGlobalQStatus, and UpAgentSnapshot reads the new status straight from
                    // the extension.
                    if (_qStatus != Agent.QueueStatus)
                    {
                        sendSnapshotUp = true;
                    }
                    if (name != Name)
                    {
                        Name = name;
                        sendSnapshotUp = true;
                    }
                    if (sendSnapshotUp)
                    {
                        UpAgentSnapshot();
                    }

                    // Check the logged in queues
                    var agProp = Agent.GetPropertyByName(LoggedInQueuesPropName);
                    if (agProp != null)
                    {
                        // UpdateLoggedQueues also replaces the cache, so the next poll compares
                        // against this value.
                        if (agProp.Value != _loggedInQStr)
                        {
                            UpdateLoggedQueues(agProp.Value.Trim());
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(_loggedInQStr))
                    {
                        // A missing property with a null cache (logged in to all) or an empty one
                        // (logged in to none) is not treated as a change.
                        Utilities.PrintLogMess(string.Format("Agent:{0} logged out from all "+
                            "queues", _agentID), QStatLogLevel.Info);
                        // Keyed by queue ID, then by agent ID (_id).
                        var qIDToAgIDToAgSnapshot = QueueStatProcessor.Root.QIdToAgIDToAgSnapshot;
                        foreach (int num in _parentQueues)
                        {
                            // The queues that were logged in are marked logged out here.
                            if (_loggedInQueueIDs.Contains(num))
                            {
                                try 
                                {
                                    // Only snapshots still marked logged in are changed and sent.
                                    if (qIDToAgIDToAgSnapshot.ContainsKey(num) && 
                                            qIDToAgIDToAgSnapshot[num].ContainsKey(_id) &&
                                            qIDToAgIDToAgSnapshot[num][_id].IsLoggedIn)
                                    {
                                        qIDToAgIDToAgSnapshot[num][_id].IsLoggedIn = false;
                                        QueueStatProcessor.Root.SendAgSnapshotUp(qIDToAgIDToAgSnapshot[num][_id]);
                                    }
                                }
                                catch (Exception _ex) 
                                {
                                    Utilities.PrintLogMess(string.Format("An error occurred while sending" +
                                        " agent snapshot update for agent: {0} of queue: {1}", 
                                        _agentID, num), QStatLogLevel.Error);
                                    Utilities.PrintException(_ex);
                                }
                            }
                        }
                        // Leaves the agent logged in to no queue, matching the global-logout
                        // state.
                        _loggedInQueueIDs.Clear();
                        _loggedInQStr = string.Empty;
                    }

                    // Check if the global queue status was changed
                    if (_qStatus != Agent.QueueStatus)
                    {
                        CheckUpGlobalQStatus(agProp);
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while checking fi the" +
                            " logged in agents changed for agent: {0}", _agentID), QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }

        /// <summary>
        /// Follows a queue renumbering by swapping the old number for the new one in the cache and
        /// in the stored property; queue IDs do not change, so the ID set is left alone.
        /// </summary>
        internal void ChangeQueueNumber(string oldQNo, string newQNo)
        {
            lock (_lockObj)
            {
                try
                {
                    // If it was logged out all queues the number was not added to the string
                    if (_loggedInQStr != null)
                    {
                        // Only the whole number is replaced: renaming "10" to "20" leaves "100".
                        // The property is rewritten with the same replace instead of being rebuilt
                        // from the cached string.
                        _loggedInQStr = ReplaceQNo(_loggedInQStr, oldQNo, newQNo);
                        // The property is written only if it already exists; a missing one is not
                        // created here.
                        DNProperty _prop = Agent.GetPropertyByName(LoggedInQueuesPropName);
                        if (_prop != null)
                        {
                            Utilities.CreateOrUpdateProp(Agent, LoggedInQueuesPropName, LoggedInQueuesPropDescr,
                                    ReplaceQNo(_prop.Value, oldQNo, newQNo));
                        }
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while changing logged in queue number" +
                        " from: {0} to:{1} of agent: {2}", oldQNo, newQNo, _agentID), 
                        QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }
        /// <summary>
        /// A queue the agent is not recorded as a member of counts as logged in; for member queues
        /// the answer is yes when the ID is in the explicit set or the string is null (logged in to
        /// all).
        /// </summary>
        internal bool IsAgentLoggedInQ(int qID)
        {
            lock (_lockObj)
            {
                if (!ParentQueuesSet.Contains(qID))
                {
                    return true;
                }
                if (_loggedInQueueIDs.Contains(qID) || _loggedInQStr == null)
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Diffs the queue IDs parsed from a new property value against the current set and flips
        /// the matching snapshots: newly listed queues are marked logged in, dropped ones logged
        /// out, and a snapshot is sent only when its flag changes. Example: current {A, B} and new
        /// {B, C} send C as logged in and A as logged out. Its only caller here, ChekUpAgData,
        /// holds _lockObj.
        /// </summary>
        void UpdateLoggedQueues(string loggedInQStr)
        {
            ThreadSafeHashSet<int> newLoggedInqSet = new ThreadSafeHashSet<int>();

            // This also overwrites _loggedInQStr with the new string; the new set replaces
            // _loggedInQueueIDs once the snapshots are compared.
            BuildLoggedInQs(loggedInQStr, newLoggedInqSet);
            // Check for differences
            // Agent is logged in to queue
            foreach (int qID in newLoggedInqSet)
            {
                if (!_loggedInQueueIDs.Contains(qID))
                {
                    // Each queue's send is guarded separately so one failing snapshot does not
                    // stop the rest.
                    try
                    {
                        var qIDToAgIDToAgSnapshot = QueueStatProcessor.Root.QIdToAgIDToAgSnapshot;
                        if (qIDToAgIDToAgSnapshot.ContainsKey(qID) && qIDToAgIDToAgSnapshot[qID].ContainsKey(_id) && 
                            !qIDToAgIDToAgSnapshot[qID][_id].IsLoggedIn)
                        {
                            qIDToAgIDToAgSnapshot[qID][_id].IsLoggedIn = true;
                            QueueStatProcessor.Root.SendAgSnapshotUp(qIDToAgIDToAgSnapshot[qID][_id]);
                        }
                    }
                    catch (Exception _ex)
                    {
                        Utilities.PrintLogMess(string.Format("An error occurred while sending " +
                            "agent snapshot update for agent: {0} ", _agentID), QStatLogLevel.Error);
                        Utilities.PrintException(_ex);
                    }
                }
            }
            // Agent is logged out the new queue
            foreach (int qID in _loggedInQueueIDs)
            {
                if (!newLoggedInqSet.Contains(qID))
                {
                    try
                    {
                        var qIDToAgIDToAgSnapshot = QueueStatProcessor.Root.QIdToAgIDToAgSnapshot;
                        if (qIDToAgIDToAgSnapshot.ContainsKey(qID) && qIDToAgIDToAgSnapshot[qID].ContainsKey(_id) && 
                            qIDToAgIDToAgSnapshot[qID][_id].IsLoggedIn)
                        {
                            qIDToAgIDToAgSnapshot[qID][_id].IsLoggedIn = false;
                            QueueStatProcessor.Root.SendAgSnapshotUp(qIDToAgIDToAgSnapshot[qID][_id]);
                        }
                    }
                    catch (Exception _ex)
                    {
                        Utilities.PrintLogMess(string.Format("An error occurred while sending agent" +
                            " snapshot update for agent: {0} ", _agentID), QStatLogLevel.Error);
                        Utilities.PrintException(_ex);
                    }
                }
            }
            // Swapped last so the loop above still iterates the old set.
            _loggedInQueueIDs = newLoggedInqSet;
        }

        /// <summary>
        /// Adopts the extension's global queue status. LoggedOut marks every parent snapshot logged
        /// out, empties the list and deletes the stored property; LoggedIn sets the string to null
        /// so every parent queue counts as logged in, and marks those snapshots logged in. Any
        /// other status only updates _qStatus.
        /// </summary>
        void CheckUpGlobalQStatus(DNProperty prop)
        {
            _qStatus = Agent.QueueStatus;

            if (_qStatus == QueueStatusType.LoggedOut)
            {
                Utilities.PrintLogMess(string.Format("Log out agent from all queues: {0} ", 
                    _agentID), QStatLogLevel.Info);
                // The agent is logged out in all queues, send snapshot updates with isLoggedIn = false
                CheckAgQueueStatusForAllQueues(QueueStatProcessor.Root.QIdToAgIDToAgSnapshot, false);
                // Logged in to none, with or without a stored list.
                _loggedInQueueIDs.Clear();
                _loggedInQStr = string.Empty;
                if (prop != null)
                {
                    // A failed delete and save is attempted once more, and a second failure is
                    // swallowed without logging.
                    try
                    {
                        Agent.DeleteProperty(prop.Name);
                        Agent.Save();
                    }
                    catch { try
                        {
                            Agent.DeleteProperty(prop.Name);
                            Agent.Save();
                        }
                        catch { }
                    }
                }                
            }
            else if (_qStatus == QueueStatusType.LoggedIn)
            {
                _loggedInQStr = null;
                Utilities.PrintLogMess(string.Format("Log in agent from all queues: {0} ", 
                    _agentID), QStatLogLevel.Info);

                // The agent is logged In in all queues, send snapshot updates with isLoggedIn = true
                CheckAgQueueStatusForAllQueues(QueueStatProcessor.Root.QIdToAgIDToAgSnapshot, true);
            }
        }

        /// <summary>
        /// Sets IsLoggedIn to login on this agent's snapshot in each parent queue, sending only
        /// those whose flag differs, so a repeated call sends nothing new.
        /// </summary>
        void CheckAgQueueStatusForAllQueues(ThreadSafeDictionary<int, ThreadSafeDictionary<int, AgentSnashot>> 
                qIDToAgenAsnapshotDict, bool login)
        {
            foreach (int qd in _parentQueues)
            {
                try
                {
                    if (qIDToAgenAsnapshotDict.ContainsKey(qd)&& qIDToAgenAsnapshotDict[qd].ContainsKey(_id) &&
                            qIDToAgenAsnapshotDict[qd][_id].IsLoggedIn != login)
                    {
                        qIDToAgenAsnapshotDict[qd][_id].IsLoggedIn = login;
                        QueueStatProcessor.Root.SendAgSnapshotUp(qIDToAgenAsnapshotDict[qd][_id]);
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while sending agent snapshot" +
                            " update for agent: {0} of queue: {1}", _agentID, qd), QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }

        /// <summary>
        /// Refreshes name, external number and the logged-in-to-all flag on the agent's snapshot in
        /// each parent queue and sends every one, changed or not.
        /// </summary>
        void UpAgentSnapshot()
        {
            AgentSnashot _snap;
            foreach (int qd in _parentQueues)
            {
                try
                {
                    if (QueueStatProcessor.Root.QIdToAgIDToAgSnapshot.ContainsKey(qd) && 
                        QueueStatProcessor.Root.QIdToAgIDToAgSnapshot[qd].TryGetValue(_id, out _snap))
                    {
                        _snap.Name = Name;
                        _snap.ExternalAgentNo = ExternalAgentNo;
                        _snap.IsloggedInAllQueus = Agent.QueueStatus == QueueStatusType.LoggedIn;
                        QueueStatProcessor.Root.SendAgSnapshotUp(_snap);
                    }
                }
                catch (Exception _ex)
                {
                    Utilities.PrintLogMess(string.Format("An error occurred while seding external" +
                        "name changed for agent: {0} of queue: {1}", _agentID, qd), QStatLogLevel.Error);
                    Utilities.PrintException(_ex);
                }
            }
        }

        /// <summary>
        /// Writes the cached string to the extension property; a failure is logged and not
        /// rethrown, so the cache and ID set keep their new values even when the write fails.
        /// </summary>
        void UpLoggedInQueues()
        {
            try
            {
                Utilities.PrintLogMess(string.Format("Update logged in queues for agent: {0} To:{1}",
                    _agentID, _loggedInQStr), QStatLogLevel.Info);
                Utilities.CreateOrUpdateProp(Agent, LoggedInQueuesPropName, LoggedInQueuesPropDescr, _loggedInQStr);
            }
            catch (Exception _ex)
            {
                Utilities.PrintLogMess(string.Format("An error occurred while updating logged in queues " +
                        "for agent: {0} Logged in queues:{1}", _agentID, _loggedInQStr), QStatLogLevel.Error);
                Utilities.PrintException(_ex);
            }
        }

        /// <summary>
        /// Also sets the cache to the given string. Empty entries are dropped, each number is
        /// trimmed and resolved with GetDNByNumber, and only numbers that resolve to a DN add its
        /// hash code as a queue ID. Example: "801,,802" looks up "801" and "802"; if 802 is
        /// unknown, just 801's ID is added.
        /// </summary>
        void BuildLoggedInQs(string loggedInAgStr, ThreadSafeHashSet<int> loggedInQueues)
        {
            LoggedInQStr = loggedInAgStr;
            string[] qNumbers = loggedInAgStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string qNo in qNumbers)
            {
                DN queue = PhoneSystem.Root.GetDNByNumber(qNo.Trim());
                if (queue != null)
                {
                    var qID = queue.GetHashCode();
                    if (!loggedInQueues.Contains(qID))
                    {
                        loggedInQueues.Add(qID);
                    }
                }
            }
        }

        /// <summary>
        /// True when qNo is one of the numbers in the comma-separated list; "12" is not in "123".
        /// </summary>
        static bool HasQNo(string qStr, string qNo)
        {
            return Array.Exists(qStr.Split(','), _no => _no.Trim() == qNo);
        }

        /// <summary>
        /// The comma-separated list with the number oldQNo replaced by newQNo, or dropped when
        /// newQNo is null. Numbers are matched whole, so "12" leaves "123" as it is.
        /// </summary>
        static string ReplaceQNo(string qStr, string oldQNo, string newQNo)
        {
            System.Collections.Generic.List<string> lst = new System.Collections.Generic.List<string>();
            foreach (string qNo in qStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries that are not replaced keep their original spacing, and empty entries are
                // dropped. Example: ReplaceQNo("801, 802,,803", "802", null) splits into "801", "
                // 802", "803" and returns "801,803"; with newQNo "900" it returns "801,900,803".
                if (qNo.Trim() != oldQNo)
                    lst.Add(qNo);
                else if (newQNo != null)
                    lst.Add(newQNo);
            }
            return string.Join(",", lst);
        }

        /// <summary>
        /// Builds a display name: the extension number or, for an external agent whose current
        /// profile has a forwarding rule, that rule's external destination, followed by first and
        /// last name. The inner Trim removes the space left by an empty name part, so first name
        /// "Ann" with no last name under number 801 gives "801 Ann". Returns null after logging any
        /// exception.
        /// </summary>
        string GetAgentName()
        {
            try
            {
                if (IsExternalAgent)
                {
                    if (Agent.CurrentProfile != null && Agent.CurrentProfile.ForwardingRules.Length > 0)
                    {
                        return $"{Agent.CurrentProfile.ForwardingRules[0].Forward.External} {string.Format("{0} {1}", 
                                Agent.FirstName, Agent.LastName).Trim()}";
                    }
                    else
                    {
                        return $"{Agent.Number} {string.Format("{0} {1}", Agent.FirstName, Agent.LastName).Trim()}";
                    }
                }
                else
                {
                    return $"{Agent.Number} {string.Format("{0} {1}", Agent.FirstName, Agent.LastName).Trim()}";
                }
            }
            catch (Exception _ex)
            {
                Utilities.PrintLogMess("An error occurred while building agent name", QStatLogLevel.Error);
                Utilities.PrintException(_ex);
            }
            return null;
        }

        // Get the current value of the external agent number for the agent
        string GetExternalAgentNo()
        {
            // The first forwarding rule's external destination is used for external agents, and
            // for local agents unless the profile is named Available or Custom1. Without such a
            // rule, external agents fall back to the stored external-number property and local
            // agents get null.
            Extension _agent = Agent;
            DNProperty prop;
            string externalAgentNo = null;
            if (_agent != null)
            {
                var _profile = _agent.CurrentProfile;
                if (_profile != null && _profile.ForwardingRules.Length > 0 && 
                    !string.IsNullOrEmpty(_profile.ForwardingRules[0].Forward.External))
                {
                    if (IsExternalAgent)
                    {
                        externalAgentNo = _agent.CurrentProfile.ForwardingRules[0].Forward.External;
                    }
                    else if(!_profile.Name.Equals("Available") && !_profile.Name.Equals("Custom1"))
                    {
                        externalAgentNo = _agent.CurrentProfile.ForwardingRules[0].Forward.External;
                    }
                }
                else if (IsExternalAgent)// External agents, for some reason have a settings called "External line number"
                {
                    if ((prop = _agent.GetPropertyByName(ExternalAgPropName)) != null)
                    {
                        externalAgentNo = prop.Value;
                    }
                }
                // A leading plus is stripped, so "+123" becomes "123" and the comparison in
                // ChekUpAgData always sees the stripped form.
                if(externalAgentNo != null && externalAgentNo.StartsWith("+"))
                {
                    externalAgentNo = externalAgentNo.Remove(0, 1);
                }
            }

            return externalAgentNo;
        }
        #endregion
    }
}

/*
 * Keeps live statistics snapshots for queues and their member agents, built from phone-system
 * configuration objects, and raises events when they change. Initialize loads every queue of the
 * first tenant and its extension members, then subscribes to Inserted, Updated and Deleted
 * notifications. Those handlers only enqueue each notification with an OmEvType under
 * _syncObjModelEv; a background thread dequeues them and dispatches to statistics, queue,
 * extension or delete handlers, which change the shared dictionaries under _stopEvents. Queues and
 * extensions are keyed by GetHashCode, and _dnNoToID maps a DN number to that key so statistic
 * names such as "T0.Q800.A101" can be resolved. Root must supply the single instance before
 * Initialize is called.
 */
using System;
using System.Collections.Generic;
using TCX.Configuration;
using System.Threading;
using QStatProcessor.SafeCollections;

namespace QStatProcessor
{
    public class QueueStatProcessor
    {
        #region delegates
        public delegate void QueueDeletedHandler(DN delQueue);
        public delegate void QueueStatChangedEvHandler(AgentData agData);
        /// <summary>
        /// This nested Action&lt;T1, T2&gt; hides System.Action&lt;T1, T2&gt; inside the class, so
        /// QueueUpdated uses this delegate type; its bool is true when a queue is first added and
        /// false when a stored queue is replaced by an update.
        /// </summary>
        public delegate void Action<T1, T2>(T1 obj1, T2 obj2);
        public delegate void QueueStatEvHandler(QSnapshot qSnapshot);
        public delegate void AgentStatEvHandler(AgentSnashot agSnapshot);
        /// <summary>
        /// The bool is true when the agent becomes a member of the queue and false when it is
        /// removed from it or deleted.
        /// </summary>
        public delegate void QueueMembUpdatedEvHandler(Queue queue, DN dn, bool added);
        #endregion
        #region fields
        internal static ushort sTimeOutForUpdate = 5000;//time out in miliseconds
        /// <summary>
        /// Milliseconds that both the notification handlers and the event thread wait on TryEnter
        /// for _syncObjModelEv.
        /// </summary>
        private const int OmEvSyncTimeOut = 4000;
        /// <summary>
        /// Milliseconds the event thread sleeps after draining the notification queue before it
        /// checks again.
        /// </summary>
        private const int OmEvsDelay = 1000;
        /// <summary>
        /// Created lazily by Root; the constructor is private, so Root is the only way to get the
        /// instance.
        /// </summary>
        static QueueStatProcessor s_QStatProcessor = null;
        public event QueueDeletedHandler QueueDeleted;
        /// <summary>
        /// Raised with true from CheckAndAddQueue and from an update for an unknown queue, and with
        /// false when an update replaces a queue already stored.
        /// </summary>
        public event Action<Queue, bool> QueueUpdated;
        public event QueueStatEvHandler QueueStatUpdated;
        public event AgentStatEvHandler AgentSnapshotUpdated;
        public event QueueMembUpdatedEvHandler QueueMembsUpdated;
        //stop any events while snapshots are updated
        object _stopEvents;
        //dictionaries for the objects that must stay alive until their snapshots are not longer needed
        //dictionaries for queues/agents
        ThreadSafeDictionary<int, Queue> _qIDToQueue;
        /// <summary>
        /// Holds the numbers of both queues and extensions, each mapped to the hash key of its DN;
        /// statistic names carry numbers, so every name-based lookup goes through here.
        /// </summary>
        ThreadSafeDictionary<string, int> _dnNoToID;
        /// <summary>
        /// Extension hash to AgentData; an entry is added when the extension is seen as a queue
        /// member and removed when it is deleted or an update shows it has no queues left.
        /// </summary>
        ThreadSafeDictionary<int, AgentData> _agIDToAgent;
        //snapshots
        ThreadSafeDictionary<int, Pair<QSnapshot, QSnapshot>> _qIDToQSnashot;//new and old
        /// <summary>
        /// Queue hash to agent hash to the snapshot of that agent in that queue; inner dictionaries
        /// are created on first use.
        /// </summary>
        ThreadSafeDictionary<int, ThreadSafeDictionary<int, AgentSnashot>> _qIDAgIDToAgSnashot;
        //statistics
        static QSnapshot globalSnapshot;
        /// <summary>
        /// Set before any work in Initialize, so a failed initialization is not retried; Stop
        /// leaves it set, so a later Initialize call returns at once.
        /// </summary>
        static bool st_initialized = false;
        bool _sendGlobalCountersUp;

        //phone system events
        private object _syncObjModelEv;
        /// <summary>
        /// Parallel to _qOmNotifType: both are enqueued and dequeued together under
        /// _syncObjModelEv, so the Nth event type belongs to the Nth notification.
        /// </summary>
        private Queue<NotificationEventArgs> _qNotifications;
        private Queue<OmEvType> _qOmNotifType;
        /// <summary>
        /// Number of queued but not yet handled notifications per DN hash; IgnoreEvent uses it to
        /// skip every event for an object that still has a later one queued.
        /// </summary>
        private Dictionary<int, int> _queuedDNsDict;
        /// <summary>
        /// Same pending count as _queuedDNsDict but for Statistics objects, kept apart from the DN
        /// counts.
        /// </summary>
        private Dictionary<int, int> _queuedStatisticsDict;
        #endregion
        #region Init methods
        /// <summary>
        /// Must run once after Root creates the instance; everything it loads is keyed by
        /// GetHashCode of the configuration objects.
        /// </summary>
        public void Initialize(ILogger logger, bool sendGlobalCountersUps)
        {
            try
            {
                // Only the first call does anything; later calls return without changing
                // sendGlobalCountersUps or the logger.
                if (st_initialized) return;
                st_initialized = true;
                Utilities.Log = logger;
                _sendGlobalCountersUp = sendGlobalCountersUps;
                if (_sendGlobalCountersUp)
                {
                    globalSnapshot = new QSnapshot();
                    globalSnapshot.IsGlobalStat = true;
                }
                Utilities.PrintLogMess("Start initializing the statistics processor", QStatLogLevel.Info);
                PhoneSystem ps = PhoneSystem.Root;
                // Held for the whole load: notifications raised meanwhile are only queued, and the
                // event thread, started while the lock is still held, blocks on _stopEvents in
                // every handler until the initial load ends.
                lock (_stopEvents)
                {
                    // Fills the statistics cache before the handlers are attached, so cached
                    // entries exist when the first notifications arrive.
                    InitializeQStat(ps.InitializeStatistics());
                    ps.Updated += new NotificationEventHandler(ps_Updated);
                    ps.Inserted += new NotificationEventHandler(ps_Inserted);
                    ps.Deleted += new NotificationEventHandler(ps_Deleted);
                    Tenant[] tArr = ps.GetTenants();
                    // Only the first tenant's queues are loaded; with no tenants nothing is loaded
                    // but the event thread still starts.
                    if (tArr.Length > 0)
                    {
                        Queue[] queueArr = tArr[0].GetQueues();
                        int qID = -1;
                        foreach (Queue q in queueArr)
                        {
                            // The hash code is the ID used in every dictionary of this class, so
                            // later notifications must carry objects with the same hash to be
                            // matched.
                            qID = q.GetHashCode();
                            _qIDToQueue[qID] = q;
                            _dnNoToID[q.Number] = qID;
                            // Members are loaded before the counters so each queue's agents and
                            // their snapshots exist when its counters are read.
                            LoadQueueMembers(q);
                            ReloadCountersForQueue(q);
                        }
                    }
                    // A background thread, so it does not keep the process alive; it runs until
                    // the process ends.
                    Thread phSysEvHandlerTh = new Thread(new ThreadStart(ProcessPhSysEvents));
                    phSysEvHandlerTh.IsBackground = true;
                    phSysEvHandlerTh.Start();
                }
                Utilities.PrintLogMess("Object model events initialized", QStatLogLevel.Info);
            }
            catch (Exception er)
            {
                // Any failure is only logged; since st_initialized is already true, the processor
                // stays partly initialized.
                Utilities.PrintLogMess("An error occurred while initializing the statistics processor", QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        private QueueStatProcessor()
        {
            _qIDToQueue = new ThreadSafeDictionary<int, Queue>();
            _dnNoToID = new ThreadSafeDictionary<string, int>();
            _agIDToAgent = new ThreadSafeDictionary<int, AgentData>();
            _qIDToQSnashot = new ThreadSafeDictionary<int, Pair<QSnapshot, QSnapshot>>();
            _qIDAgIDToAgSnashot = new ThreadSafeDictionary<int, ThreadSafeDictionary<int, AgentSnashot>>();
            _stopEvents = new object();
            _syncObjModelEv = new object();
            _qNotifications = new Queue<NotificationEventArgs>();
            _qOmNotifType = new Queue<OmEvType>();
            _queuedDNsDict = new Dictionary<int, int>();
            _queuedStatisticsDict = new Dictionary<int, int>();
            _statDict = new ThreadSafeDictionary<string, Statistics>();
        }
        /// <summary>
        /// Unsubscribes the handlers and closes the database connection; the event thread keeps
        /// running and the loaded dictionaries are kept.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (!st_initialized) return;
                Utilities.CloseDBConn();
                PhoneSystem ps = PhoneSystem.Root;
                // Removing a new delegate works because delegates built from the same method and
                // target compare equal.
                ps.Updated -= new NotificationEventHandler(ps_Updated);
                ps.Inserted -= new NotificationEventHandler(ps_Inserted);
                ps.Deleted -= new NotificationEventHandler(ps_Deleted);
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess("An error occurred while closing the queue snapshot processor", QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        private void InitializeQStat(Statistics[] statArr)
        {
            try
            {
                // Names are keys, so a later statistic with the same name replaces an earlier one.
                foreach (Statistics stat in statArr)
                    _statDict[stat.GetName()] = stat;
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess("An error occurred while initializing queue statistics", QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        #region Phone system events
        /// <summary>
        /// Runs on the notifier's thread and only records work for the event thread, apart from
        /// updating the statistics cache at once.
        /// </summary>
        private void ps_Inserted(object sender, NotificationEventArgs e)
        {
            Statistics stat = e.ConfObject as Statistics;
            // The "T0.Q" prefix selects queue and queue-agent statistics; all other statistics are
            // ignored.
            if (stat != null && stat.GetName().StartsWith("T0.Q"))
            {
                _statDict[stat.GetName()] = stat;
                AddEventToQueueUnderLock(e, OmEvType.Insert);
                return;
            }
            // Only Queue objects and "T0.Q" statistics are queued on insert; inserted extensions
            // and other objects are dropped.
            if (e.ConfObject is Queue)
            {
                if (e.EntityName.Equals("REGISTRATION"))
                    AddEventToQueueUnderLock(e, OmEvType.Update);//when is created agent queue status is set in registraion table
                else
                    AddEventToQueueUnderLock(e, OmEvType.Insert);
            }
        }

        /// <summary>
        /// Queues and extensions are both queued as updates; HandleNotifEv later routes them to
        /// HandleQueueEvents or HandleExtensionUpdate.
        /// </summary>
        private void ps_Updated(object sender, NotificationEventArgs e)
        {
            Statistics stat = e.ConfObject as Statistics;
            if (stat != null && stat.GetName().StartsWith("T0.Q"))
            {
                _statDict[stat.GetName()] = stat;
                AddEventToQueueUnderLock(e, OmEvType.Update);
                return;
            }
            if (e.ConfObject is Queue || e.ConfObject is Extension)
                AddEventToQueueUnderLock(e, OmEvType.Update);//when is created agent queue status is set in registraion table
        }

        /// <summary>
        /// The else binds to the inner if: for a DN outside "REGISTRATION" a Delete is queued,
        /// while a "REGISTRATION" delete is queued as an Update only when the object is a Queue.
        /// </summary>
        private void ps_Deleted(object sender, NotificationEventArgs e)
        {
            if (e.ConfObject is DN)
                if (!e.EntityName.Equals("REGISTRATION")) AddEventToQueueUnderLock(e, OmEvType.Delete);
                else
                    if (e.ConfObject is Queue)
                        AddEventToQueueUnderLock(e, OmEvType.Update);//when a agend queue is delted (agen removed form queue) the event is handled
            // A deleted statistic leaves the cache at once and is not queued, so GetStatByName
            // falls back to CreateStatistics for that name afterwards.
            Statistics stat = e.ConfObject as Statistics;
            if (stat != null && stat.GetName().StartsWith("T0.Q"))
                _statDict.Remove(stat.GetName());
        }
        private void AddEventToQueueUnderLock(NotificationEventArgs e, OmEvType evType)
        {
            try
            {
                // If the lock cannot be taken within OmEvSyncTimeOut milliseconds, the event
                // still waits for it, so it is never enqueued while the event thread dequeues.
                if (Monitor.TryEnter(_syncObjModelEv, OmEvSyncTimeOut))
                {
                    try
                    {
                        AddEventToQueue(e, evType);
                    }
                    finally
                    {
                        Monitor.Exit(_syncObjModelEv);
                    }
                }
                else
                    lock (_syncObjModelEv)
                        AddEventToQueue(e, evType);
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error appeared while adding event to queue. Event: {0}", e.ToString()), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        /// <summary>
        /// Must be called while holding _syncObjModelEv, since the event thread reads and changes
        /// the same queues and counts under that lock.
        /// </summary>
        private void AddEventToQueue(NotificationEventArgs e, OmEvType evType)
        {
            // Counts per hash: three queued updates for one queue give a count of 3, and the event
            // thread then skips the first two and handles only the third.
            int evID = e.ConfObject.GetHashCode();
            if (e.ConfObject is Statistics)
                if (_queuedStatisticsDict.ContainsKey(evID))
                    _queuedStatisticsDict[evID] = _queuedStatisticsDict[evID] + 1;
                else
                    _queuedStatisticsDict[evID] = 1;
            else
                if (e.ConfObject is DN)
                    if (_queuedDNsDict.ContainsKey(evID))
                        _queuedDNsDict[evID] = _queuedDNsDict[evID] + 1;
                    else
                        _queuedDNsDict[evID] = 1;
            // Notification and type are added in the same order the event thread removes them,
            // keeping the two queues aligned.
            _qNotifications.Enqueue(e);
            _qOmNotifType.Enqueue(evType);
        }
        #endregion


        /// <summary>
        /// Returns the stored Queue for a hash key or null; the lock keeps it consistent with the
        /// event handlers that change _qIDToQueue.
        /// </summary>
        internal Queue GetQueue(int qId)
        {
            lock (_stopEvents)
            {
                if (_qIDToQueue.ContainsKey(qId)) return _qIDToQueue[qId];
            }
            return null;
        }
        /// <summary>
        /// Returns null both for an unknown ID and for an AgentData whose Agent was cleared.
        /// </summary>
        internal Extension GetAgent(int agID)
        {
            lock (_stopEvents)
            {
                if (_agIDToAgent.ContainsKey(agID)) return _agIDToAgent[agID].Agent;
            }
            return null;
        }
        internal AgentData GetAgentData(int agID)
        {
            lock (_stopEvents)
            {
                if (_agIDToAgent.ContainsKey(agID)) return _agIDToAgent[agID];
            }
            return null;
        }
        /// <summary>
        /// Hands out the live dictionary itself, so readers see later changes made by the event
        /// thread.
        /// </summary>
        public ThreadSafeDictionary<int, Queue> QueueIDToQueue
        {
            get
            {
                return _qIDToQueue;
            }
        }
        public ThreadSafeDictionary<int, Pair<QSnapshot, QSnapshot>> QueueIDToQueueSnapshot
        {
            get
            {
                return _qIDToQSnashot;
            }
        }
        public ThreadSafeDictionary<int,ThreadSafeDictionary<int,AgentSnashot>> QIdToAgIDToAgSnapshot
        {
            get
            {
                return _qIDAgIDToAgSnashot;
            }
        }
        internal void SendAgSnapshotUp(AgentSnashot agSnapshot)
        {
            if (AgentSnapshotUpdated != null)
                AgentSnapshotUpdated(agSnapshot);
        }
        #endregion
        #region Object model events methods
        /// <summary>
        /// Drains the notification queue one item at a time, taking _syncObjModelEv only to dequeue
        /// so notifiers are blocked just briefly.
        /// </summary>
        private void ProcessPhSysEvents()
        {
            NotificationEventArgs e = null;
            OmEvType evType = OmEvType.Update;
            try
            {
                while (true)
                {
                    try
                    {
                        while (_qNotifications.Count > 0)
                        {
                            // Reset each round so a failed TryEnter or an exception before the
                            // dequeue leaves nothing to handle.
                            e = null;
                            // If the lock is not free within OmEvSyncTimeOut ms, the thread sleeps
                            // 200 ms and the while condition is checked again.
                            if (Monitor.TryEnter(_syncObjModelEv, OmEvSyncTimeOut))
                            {
                                try
                                {
                                    e = _qNotifications.Dequeue();
                                    evType = _qOmNotifType.Dequeue();
                                    // The hash must match the one AddEventToQueue used so the
                                    // pending count for the same object is decremented.
                                    int evID = e.ConfObject.GetHashCode();
                                    if (e.ConfObject is DN)
                                    {
                                        // Continue skips HandleNotifEv for this event, while
                                        // finally still releases the lock.
                                        if (IgnoreEvent(_queuedDNsDict, evID)) continue;
                                    }
                                    else if (e.ConfObject is Statistics)
                                        if (IgnoreEvent(_queuedStatisticsDict, evID)) continue;
                                }
                                catch (Exception er)
                                {
                                    Utilities.PrintLogMess(string.Format("An error appeared while processing event: {0}", e != null ? e.ToString() : ""), QStatLogLevel.Error);
                                    Utilities.PrintException(er);
                                }
                                finally
                                {
                                    Monitor.Exit(_syncObjModelEv);
                                }
                            }
                            else
                                Thread.Sleep(200);

                            // Handling runs outside _syncObjModelEv, so notifiers can keep
                            // enqueueing while the slower handlers take _stopEvents.
                            if (e != null) HandleNotifEv(e, evType);
                        }
                    }
                    catch (Exception er)
                    {
                        // An abort is not logged; any other error is logged and the outer loop
                        // goes on after the delay.
                        if (er.GetType() != typeof(System.Threading.ThreadAbortException))
                        {
                            Utilities.PrintLogMess("An error appeared while processing the following event", QStatLogLevel.Error);
                            Utilities.PrintException(er);
                        }
                    }
                    Thread.Sleep(OmEvsDelay);
                }
            }
            catch {}//the thread must not stop when deleted from server time zone, or when another plugin causes stop
        }
        /// <summary>
        /// Decrements the pending count for hashID and returns true only when the count was above
        /// 1, that is when a later event for the same object is still queued; count 1 goes to 0 and
        /// the event is handled, and an unknown hash is always handled.
        /// </summary>
        private bool IgnoreEvent(Dictionary<int, int> evIDToEvsCount, int hashID)
        {
            try
            {
                if (evIDToEvsCount.ContainsKey(hashID))
                    if (evIDToEvsCount[hashID] == 1)
                        evIDToEvsCount[hashID] = evIDToEvsCount[hashID] - 1;
                    else
                    {
                        evIDToEvsCount[hashID] = evIDToEvsCount[hashID] - 1;
                        return true;
                    }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error occurred while IgnoreEvent with hash ID: {0}", hashID), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
            return false;
        }
        /// <summary>
        /// The order matters: statistics first, then deletes of any DN, then queue insert and
        /// update, and extensions last, so a deleted queue never reaches HandleQueueEvents.
        /// </summary>
        private void HandleNotifEv(NotificationEventArgs notifEv, OmEvType evType)
        {
            if (notifEv.ConfObject is Statistics)
            {
                ProcessQueueStatiscsEv(notifEv, notifEv.ConfObject as Statistics, evType);
                return;
            }
            if (evType == OmEvType.Delete && notifEv.ConfObject is DN)
            {
                HandleDnDelete(notifEv.ConfObject as DN);
                return;
            }
            if (notifEv.ConfObject is Queue)
            {
                HandleQueueEvents(notifEv, evType);
                return;
            }
            if (notifEv.ConfObject is Extension)
                HandleExtensionUpdate(notifEv.ConfObject as Extension);
        }
        #endregion
        #region Statistics update methods
        /// <summary>
        /// Insert and update are handled alike here; the event type is not used.
        /// </summary>
        private void ProcessQueueStatiscsEv(NotificationEventArgs ev, Statistics om_stat, OmEvType evType)
        {
            try
            {
                lock (_stopEvents)
                {
                    string statName = om_stat.GetName();
                    if (statName.StartsWith("T0.Q"))
                    {
                        // Names with ".A" carry an agent part, as in "T0.Q800.A101"; names without
                        // it, such as "T0.Q800", are whole-queue counters.
                        if (statName.Contains(".A")) HandleAgentSnapshot(om_stat, true);
                        else HandleQueueStat(om_stat, true);
                    }
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error appeared while processing the following event: {0}", (ev.ConfObject as Statistics).ToString()), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        /// <summary>
        /// Uses the cached statistic when present; otherwise it calls CreateStatistics and does not
        /// add the result to the cache.
        /// </summary>
        private Statistics GetStatByName(string name)
        {
            if (_statDict.TryGetValue(name, out Statistics stat))
                 return stat;
            return PhoneSystem.Root.CreateStatistics(name);
        }
        /// <summary>
        /// Copies the counters of one "T0.Q&lt;number&gt;" statistic into the queue's current
        /// snapshot and, when sendNotif is true, raises QueueStatUpdated and updates the global
        /// totals.
        /// </summary>
        private void HandleQueueStat(Statistics objm_stat, bool sendNotif)
        {
            // With no subscribers nothing is stored, so GetLastQueueSnapshot then returns the
            // empty snapshot it created.
            if (QueueStatUpdated == null || QueueStatUpdated.GetInvocationList().Length == 0) return;
            int qID = -1;
            QSnapshot qSnapshot;
            // "T0.Q800" gives "800", which must already be in _dnNoToID from loading or a queue
            // event, or the statistic is dropped.
            string qNo = objm_stat.GetName().Replace("T0.Q", string.Empty);
            if (!_dnNoToID.ContainsKey(qNo))
            {
                Utilities.PrintLogMess("Invalid queue snapshot. QID is null which means that the provided queue is invalid", QStatLogLevel.Error);
                return;
            }
            qID = _dnNoToID[qNo];
            bool isNewQ = false;
            // The pair is created on the first statistic for a queue; Second exists only when
            // global counters are enabled, as UpdateGlobalSnapshot subtracts from it.
            if (!_qIDToQSnashot.ContainsKey(qID))
            {
            isNewQ = true;
            _qIDToQSnashot[qID] = new Pair<QSnapshot, QSnapshot>(new QSnapshot(), _sendGlobalCountersUp ? new QSnapshot() : null);
            }
            qSnapshot = _qIDToQSnashot[qID].First;
            if (_qIDToQueue.ContainsKey(qID)) qSnapshot.Queue = _qIDToQueue[qID];
            qSnapshot.StatName = objm_stat.GetName();
            // Each counter is overwritten only when the statistic contains its key; missing keys
            // keep the snapshot's earlier value.
            if (objm_stat.Content.ContainsKey(QueueCounter.CurCallsWaiting))
                qSnapshot.CallsInWait = Utilities.StringToInt(objm_stat.Content[QueueCounter.CurCallsWaiting]);
            if (objm_stat.Content.ContainsKey(QueueCounter.CurCallsPolling))
                qSnapshot.CallsInPoll = Utilities.StringToInt(objm_stat.Content[QueueCounter.CurCallsPolling]);
            if (objm_stat.Content.ContainsKey(QueueCounter.CurCallsServicing))
                qSnapshot.CallsServicingNow = Utilities.StringToInt(objm_stat.Content[QueueCounter.CurCallsServicing]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallsIn))
                qSnapshot.TotalCallsIn = Utilities.StringToInt(objm_stat.Content[QueueCounter.TotalCallsIn]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallsDroppedInWait))
                qSnapshot.DroppedInWait = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallsDroppedInWait]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallsDroppedInPoll))
                qSnapshot.CallsDroppedInPoll = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallsDroppedInPoll]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallbacksRequested))
                qSnapshot.CallsReqCallBack = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallbacksRequested]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalAgentCallsExpired))
                qSnapshot.CallsExpired = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalAgentCallsExpired]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallsAbandoned))
                qSnapshot.TotalCallsAbandoned = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallsAbandoned]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallsReachedMaxTime))
                qSnapshot.TotalCallsReachedMaxTime = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallsReachedMaxTime]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalUserRequestedEnd))
                qSnapshot.TotalUserRequestedEnd = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalUserRequestedEnd]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalTransfersFailed))
                qSnapshot.TotalTransfersFailed = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalTransfersFailed]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallbacksFailed))
                qSnapshot.TotalCallbacksFailed = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallbacksFailed]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallbacksServiced))
                qSnapshot.TotalCallbacksServiced = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallbacksServiced]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalCallsServiced))
                qSnapshot.CallsServiced = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalCallsServiced]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalNoAgentsEnded))
                qSnapshot.CallsDroppedByQM = Utilities.StringToInt64(objm_stat.Content[QueueCounter.TotalNoAgentsEnded]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalServicingTime))
                qSnapshot.TotalTalkTime = Utilities.StringToDouble(objm_stat.Content[QueueCounter.TotalServicingTime]);
            if (objm_stat.Content.ContainsKey(QueueCounter.TotalWaitingTime))
                qSnapshot.TotalWaitTime = Utilities.StringToDouble(objm_stat.Content[QueueCounter.TotalWaitingTime]);
            if (objm_stat.Content.ContainsKey(QueueCounter.LongestWaitingTime))
                qSnapshot.LongestWaitTime = Utilities.StringToDouble(objm_stat.Content[QueueCounter.LongestWaitingTime]);



            Utilities.PrintLogMess(string.Format("Handle queue statistics event: {0}", qSnapshot.ToString()), QStatLogLevel.Info);
            // Abandoned calls are read only for a snapshot created in this call;
            // GetLastQueueSnapshot creates its pair first and reads them itself.
            if (isNewQ)
                qSnapshot.ReadAbandonedCalls();
            if (sendNotif)
            {
                if (QueueStatUpdated != null)
                   QueueStatUpdated(qSnapshot);
                if (_sendGlobalCountersUp)
                    UpdateGlobalSnapshot(_qIDToQSnashot[qID], true);
            }
        }
        /// <summary>
        /// Adds to globalSnapshot the difference between the queue's current and previously added
        /// values, then copies current into previous so the next call adds only new change: new
        /// CallsInWait 5 and old 2 add 3, and old becomes 5.
        /// </summary>
        private void UpdateGlobalSnapshot(Pair<QSnapshot, QSnapshot> newSpanshotToOld, bool sendQSnapshot)
        {
            QSnapshot newSnapSht = newSpanshotToOld.First;
            QSnapshot oldSnapSht = newSpanshotToOld.Second;
            // Eleven counters are aggregated this way; TotalCallsIn, LongestWaitTime and the other
            // counters set in HandleQueueStat are not part of the global snapshot.
            globalSnapshot.CallsInWait += (newSnapSht.CallsInWait - oldSnapSht.CallsInWait);
            globalSnapshot.CallsInPoll += (newSnapSht.CallsInPoll - oldSnapSht.CallsInPoll);
            globalSnapshot.CallsServicingNow += (newSnapSht.CallsServicingNow - oldSnapSht.CallsServicingNow);
            globalSnapshot.DroppedInWait += (newSnapSht.DroppedInWait - oldSnapSht.DroppedInWait);
            globalSnapshot.CallsReqCallBack += (newSnapSht.CallsReqCallBack - oldSnapSht.CallsReqCallBack);
            globalSnapshot.CallsDroppedInPoll += (newSnapSht.CallsDroppedInPoll - oldSnapSht.CallsDroppedInPoll);
            globalSnapshot.CallsExpired += (newSnapSht.CallsExpired - oldSnapSht.CallsExpired);
            globalSnapshot.CallsServiced += (newSnapSht.CallsServiced - oldSnapSht.CallsServiced);
            globalSnapshot.CallsDroppedByQM += (newSnapSht.CallsDroppedByQM - oldSnapSht.CallsDroppedByQM);
            globalSnapshot.TotalTalkTime += (newSnapSht.TotalTalkTime - oldSnapSht.TotalTalkTime);
            globalSnapshot.TotalWaitTime += (newSnapSht.TotalWaitTime - oldSnapSht.TotalWaitTime);
            QSnapshot.Copy(newSpanshotToOld.First, newSpanshotToOld.Second);
            // The only caller reaches this after checking that QueueStatUpdated has subscribers;
            // the global snapshot is marked IsGlobalStat so subscribers can tell it apart.
            if (sendQSnapshot)
                QueueStatUpdated(globalSnapshot);
        }

        /// <summary>
        /// Updates the snapshot of one agent in one queue from a "T0.Q&lt;queue&gt;.A&lt;agent&gt;"
        /// statistic and raises AgentSnapshotUpdated only when a counter changed and sendNotif is
        /// true.
        /// </summary>
        private void HandleAgentSnapshot(Statistics objm_stat, bool sendNotif)
        {
            // With no subscribers no snapshot is created, so LoadAgentSnapshot then creates an
            // empty one.
            if (AgentSnapshotUpdated == null || AgentSnapshotUpdated.GetInvocationList().Length == 0) return;
            int qID, agID;
            GetIDsFromStatName(objm_stat.GetName(), out qID, out agID);
            if (qID == -1)
            {
                Utilities.PrintLogMess(string.Format("Invalid Agent snapshot. QID is null which means that the provided queue is invalid for statistic: {0}", objm_stat.GetName()), QStatLogLevel.Error);
                return;
            }
            if (agID == -1)
            {
                Utilities.PrintLogMess(string.Format("Invalid Agent snapshot. Agent ID is null which means that the provided agent is invalid for statistic: {0}", objm_stat.GetName()), QStatLogLevel.Error);
                return;
            }
            // Both levels are created on demand, so the first statistic for an agent in a queue
            // creates its snapshot.
            if (!_qIDAgIDToAgSnashot.ContainsKey(qID)) _qIDAgIDToAgSnashot[qID] = new ThreadSafeDictionary<int, AgentSnashot>();
            if (!_qIDAgIDToAgSnashot[qID].ContainsKey(agID)) _qIDAgIDToAgSnashot[qID][agID] = new AgentSnashot(qID, agID);
            AgentSnashot agSnashot = _qIDAgIDToAgSnashot[qID][agID];
            // Computed before the call IDs are copied, so a change in call IDs alone does not
            // raise the event.
            bool changed = CheckUpAgSnapshot(objm_stat, agSnashot);
            //queue call ID parsing
            if (objm_stat.Content.ContainsKey(AgentCounter.QueueCallUID))
                agSnashot.QueueCallID = objm_stat.Content[AgentCounter.QueueCallUID];
            if (objm_stat.Content.ContainsKey(AgentCounter.PollingCallUID))
                agSnashot.PollingCallID = objm_stat.Content[AgentCounter.PollingCallUID];
            Utilities.PrintLogMess(string.Format("Handle agent statistics event: {0}", agSnashot.ToString()), QStatLogLevel.Info);
            if (changed)
            {
                if (sendNotif && AgentSnapshotUpdated != null)
                    AgentSnapshotUpdated(agSnashot);
            }
        }
        /// <summary>
        /// Compares each present counter with the snapshot, stores the new value and returns true
        /// if any of the five differed.
        /// </summary>
        private bool CheckUpAgSnapshot(Statistics objm_stat, AgentSnashot agSnapshot)
        {
            bool changed = false;
            if (objm_stat.Content.ContainsKey(AgentCounter.TotalCallsServiced))
            {
                long servicedCalls = Utilities.StringToInt64(objm_stat.Content[AgentCounter.TotalCallsServiced]);
                if (servicedCalls != agSnapshot.ServicedCalls)
                {
                    agSnapshot.ServicedCalls = servicedCalls;
                    changed = true;
                }
            }
            if (objm_stat.Content.ContainsKey(AgentCounter.TotalTalkTime))
            {
                double talkTime = Utilities.StringToDouble(objm_stat.Content[AgentCounter.TotalTalkTime]);
                if (talkTime != agSnapshot.TotalTalkTime)
                {
                    agSnapshot.TotalTalkTime = talkTime;
                    changed = true;
                }
            }
            if (objm_stat.Content.ContainsKey(AgentCounter.TotalTimesRefused))
            {
                long droppedCalls = Utilities.StringToInt64(objm_stat.Content[AgentCounter.TotalTimesRefused]);
                if (droppedCalls != agSnapshot.DroppedCalls)
                {
                    agSnapshot.DroppedCalls = droppedCalls;
                    changed = true;
                }
            }
            if (objm_stat.Content.ContainsKey(AgentCounter.LastLogInUtc))
            {
                // The value is parsed as DateTime ticks, not as a formatted date.
                DateTime lastLogUtcIn = new DateTime(Convert.ToInt64(objm_stat.Content[AgentCounter.LastLogInUtc]));
                if (lastLogUtcIn != agSnapshot.LastLogInUtc)
                { agSnapshot.LastLogInUtc = lastLogUtcIn; changed = true; }
            }
            if (objm_stat.Content.ContainsKey(AgentCounter.LastLogOutUtc))
            {
                DateTime lastLogUtcOut = new DateTime(Convert.ToInt64(objm_stat.Content[AgentCounter.LastLogOutUtc]));
                if (lastLogUtcOut != agSnapshot.LastLogOutUtc)
                { agSnapshot.LastLogOutUtc = lastLogUtcOut; changed = true; }
            }
            return changed;
        }
        /// <summary>
        /// "T0.Q800.A101" becomes "800.A101", is split on ".A" into "800" and "101", and each
        /// number is resolved through _dnNoToID; a name without an agent part, or with a number not
        /// in the map, leaves -1.
        /// </summary>
        private void GetIDsFromStatName(string name, out int qID, out int agID)
        {
            qID = -1;agID = -1;
            string qANumbers = name.Replace("T0.Q", string.Empty);
            string[] res = qANumbers.Split(new string[]{".A"}, StringSplitOptions.RemoveEmptyEntries );
            if (res.Length > 1)
            {
                if (_dnNoToID.ContainsKey(res[0])) qID = _dnNoToID[res[0]];
                if (_dnNoToID.ContainsKey(res[1])) agID = _dnNoToID[res[1]];
            }
        }        
        /// <summary>
        /// Returns the cached snapshot, the global snapshot for -1 when it exists, builds one for a
        /// known queue on first request, or null.
        /// </summary>
        public QSnapshot GetLastQueueSnapshot(int qID)
        {
            if (qID == -1)
            {
                if (_sendGlobalCountersUp)
                    return globalSnapshot;
                return null;
            }
            lock (_stopEvents)
            {
                if (_qIDToQSnashot.ContainsKey(qID))
                    return _qIDToQSnashot[qID].First;
                if (_qIDToQueue.ContainsKey(qID))
                {
                    // The pair is stored before HandleQueueStat runs, so that call treats the
                    // queue as not new and sendNotif false keeps it from raising events or
                    // changing global totals.
                    _qIDToQSnashot[qID] = new Pair<QSnapshot, QSnapshot>(new QSnapshot(), _sendGlobalCountersUp ? new QSnapshot() : null);
                    HandleQueueStat(GetStatByName(string.Format("T0.Q{0}", _qIDToQueue[qID].Number)), false);
                    _qIDToQSnashot[qID].First.ReadAbandonedCalls();
                    return _qIDToQSnashot[qID].First;
                }
            }
            return null;

        }
        #endregion
        #region Queue/Agent events update methods
        /// <summary>
        /// Insert adds an unknown queue; Update adds an unknown queue or replaces a stored one,
        /// renumbering mappings when its number changed. Deletes never reach this method.
        /// </summary>
        private void HandleQueueEvents(NotificationEventArgs evArgs, OmEvType evType)
        {
            DN dn = evArgs.ConfObject as DN;
            try
            {
                lock (_stopEvents)
                {
                    int qID = dn.GetHashCode();
                    switch (evType)
                    {
                        case OmEvType.Insert:
                            CheckAndAddQueue(dn, qID);
                            break;
                        case OmEvType.Update:
                            if (!_qIDToQueue.ContainsKey(qID))
                            {
                                Queue updQ = (dn as Queue);
                                _qIDToQueue[qID] = updQ;
                                _dnNoToID[dn.Number] = qID;
                                if (QueueUpdated != null) QueueUpdated(updQ, true);
                                //queue is added but no snapshot needed because queues are added with agents
                            }
                            else
                            {
                                // On renumbering, say 800 to 801, agents logged into the queue get
                                // ChangeQueueNumber("800", "801") and _dnNoToID drops "800" and
                                // maps "801" to the same hash, so "T0.Q801" statistics resolve.
                                if (_qIDToQueue[qID].Number != dn.Number)
                                {
                                    foreach(AgentData agData in _agIDToAgent.Values)
                                        if(agData.LoggedInQueueIds.Contains(qID))
                                            agData.ChangeQueueNumber(_qIDToQueue[qID].Number, dn.Number);
                                    if(_dnNoToID.ContainsKey(_qIDToQueue[qID].Number)) _dnNoToID.Remove(_qIDToQueue[qID].Number);
                                    _dnNoToID[dn.Number] = qID;
                                }
                                // The stored Queue object is replaced with the one from the
                                // notification even when the number is unchanged.
                                _qIDToQueue.Remove(qID);
                                Queue updQ2 = (dn as Queue);
                                _qIDToQueue[qID] = updQ2;
                                if (QueueUpdated != null) QueueUpdated(updQ2, false);
                            }
                            break;
                    }
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error appeared while processing the following queue for Queue: {0}", dn.Number), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        /// <summary>
        /// Does nothing if the queue is already stored; otherwise stores it, maps its number and
        /// raises QueueUpdated with true.
        /// </summary>
        private void CheckAndAddQueue(DN dn, int qID)
        {
            if (!_qIDToQueue.ContainsKey(qID))
            {
                Queue q = dn as Queue;
                _qIDToQueue[qID] = q;
                _dnNoToID[dn.Number] = qID;
                if (QueueUpdated != null) QueueUpdated(q, true);
                //queue is added but no snapshot needed because queues are added with agents
            }
        }
        /// <summary>
        /// A known agent gets its Extension replaced, its number re-mapped and its memberships
        /// reconciled; an unknown extension is taken as a new agent only if it belongs to at least
        /// one queue.
        /// </summary>
        private void HandleExtensionUpdate(Extension ext)
        {
            try
            {
                lock (_stopEvents)
                {
                    int dnID = ext.GetHashCode();
                    if (_agIDToAgent.ContainsKey(dnID))
                    {//agent update
                        AgentData agentData = _agIDToAgent[dnID];
                        // Captured before the Extension is replaced so a number change can be
                        // detected and the old number removed from _dnNoToID.
                        string oldNumber = agentData.Agent != null ? agentData.Agent.Number : null;
                        agentData.Agent = ext;
                        agentData.ChekUpAgData();
                        if (oldNumber != null && oldNumber != ext.Number)
                        {
                            if (_dnNoToID.ContainsKey(oldNumber))
                                _dnNoToID.Remove(oldNumber);
                            _dnNoToID[ext.Number] = dnID;
                        }
                        Queue[] queueArr = ext.GetQueues();
                        // Only a different number of queues triggers reconciliation; a swap of one
                        // queue for another with the same count is not detected here.
                        if(agentData.ParentQueuesSet.Count != queueArr.Length)
                            HandleQueueMembUpdated(agentData, queueArr, ext, dnID);
                        //the above function refreshes the parent queues set
                        if (ext.GetQueues().Length == 0) //no queues assosiated - remove agent
                            _agIDToAgent.Remove(dnID);
                    }
                    else if (ext.GetQueues().Length > 0)  //first time agent is sent here... 
                    {//agent update
                        // A new agent is registered with its first queue only; later membership
                        // changes are reconciled on the next update of the extension.
                        Queue queue = ext.GetQueues()[0]; //new agent settings 
                        int qID = queue.GetHashCode();
                        _agIDToAgent[dnID] = new AgentData(ext);
                        // If a snapshot for this agent already exists in that queue, it is
                        // refreshed with the new AgentData before the agent is announced.
                        if (_qIDAgIDToAgSnashot.ContainsKey(qID))
                            UpdateAgSnapshotOnAgentAdded(qID, _agIDToAgent[dnID]);
                        CheckAndAddQueue(queue, qID);
                        _dnNoToID[ext.Number] = dnID;
                        _agIDToAgent[dnID].ParentQueuesSet.Add(qID);
                        _agIDToAgent[dnID].AgAddedAsMemInQ(qID, queue.Number);
                        if (QueueMembsUpdated != null) QueueMembsUpdated(queue, GetAgent(dnID), true);
                    }
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error appeared while processing the following DN event for DN: {0}", ext.Number), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        /// <summary>
        /// Handles deletes of both queues and extensions, since both are keyed by the same kind of
        /// hash.
        /// </summary>
        private void HandleDnDelete(DN dn)
        {
            try
            {
                int dnID = dn.GetHashCode();
                lock (_stopEvents)
                {
                    // The number mapping goes first, so statistics naming this DN stop resolving.
                    if (_dnNoToID.ContainsKey(dn.Number)) _dnNoToID.Remove(dn.Number);
                    if (_qIDToQueue.ContainsKey(dnID))
                    {//a queue has been deleted
                        _qIDToQueue.Remove(dnID);//remove queue from collection
                        foreach (AgentData agDat in _agIDToAgent.Values)
                            if (agDat.ParentQueuesSet.Contains(dnID)) agDat.RemAgFromQMem(dnID, dn);
                        // Agents are detached from the queue before QueueDeleted is raised, so
                        // subscribers see the final membership.
                        if (QueueDeleted != null) QueueDeleted(dn);
                    }
                    if (_qIDAgIDToAgSnashot.ContainsKey(dnID))//remove the queue from the queue-agent mapping
                        _qIDAgIDToAgSnashot.Remove(dnID);
                    if (_agIDToAgent.ContainsKey(dnID))
                    {// in this case an when the agIDToAgent is removed if the agent is member in other currently active queue 
                        //the agent snapshot is removed and it will not be displayed now   but will be succesfully loadad wen needed
                        AgentData agData = _agIDToAgent[dnID];
                        if (agData.ParentQueuesSet.Count > 0)
                            foreach (int qID in agData.ParentQueuesSet)//remove where present the agent form queue - agent snapshot mapping
                            {
                                if (_qIDAgIDToAgSnashot.ContainsKey(qID) && _qIDAgIDToAgSnashot[qID].ContainsKey(dnID))
                                    _qIDAgIDToAgSnashot[qID].Remove(dnID);
                                // GetQueue takes _stopEvents again, which is allowed because
                                // Monitor locks are reentrant on the same thread; it returns null
                                // if the queue is no longer stored.
                                if (QueueMembsUpdated != null) QueueMembsUpdated(GetQueue(qID), dn, false);
                            }
                        // Clearing Agent makes GetAgent return null for anyone still holding this
                        // AgentData.
                        agData.Agent = null;
                        _agIDToAgent.Remove(dnID);
                    }
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error appeared while processing the delete DN event for DN: {0}", dn.Number), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        /// <summary>
        /// this function is called only for active agents 
        /// this function checks that the memership of agent in queues is correct and relevant queue-agent snapshot is updated if needed/
        /// Why is required that :Sometimes HandleQueueMembUpdated is not called when agent is removed form queue/added to queue (it happend one or couple time
        /// only for one full day of very heavy debuuging and testing of queue statistics
        /// </summary>
        /// <param name="agentData"></param>
        /// <param name="queueArr"></param>
        /// <param name="dn"></param>
        /// <param name="dnID"></param>
        private void HandleQueueMembUpdated(AgentData agentData, Queue[] queueArr, DN dn, int dnID)
        {
            try
            {
                // Fewer queues than recorded: every recorded queue missing from the extension's
                // current queues is announced as removed, its snapshot dropped and the membership
                // removed.
                if (agentData.ParentQueuesSet.Count > queueArr.Length)
                {
                    // The queue list is read again from the DN here rather than taken from
                    // queueArr.
                    Queue[] newQueueArr = dn.GetQueues();
                    foreach (int qid in agentData.ParentQueuesSet)
                    {
                        bool qFound = false;
                        foreach(Queue q in newQueueArr)
                            if(qid == q.GetHashCode())
                            {
                                qFound = true;break;
                            }
                        if (!qFound)// the queue has been removed - remove queue-agent memebership map
                        {
                            // Raised before RemAgFromQMem, while the queue and agent are still
                            // looked up by ID.
                            if (QueueMembsUpdated != null)
                                QueueMembsUpdated(GetQueue(qid), GetAgent(dnID), false);
                            if (_qIDAgIDToAgSnashot.ContainsKey(qid) && _qIDAgIDToAgSnashot[qid].ContainsKey(dnID))
                                _qIDAgIDToAgSnashot[qid].Remove(dnID);
                            agentData.RemAgFromQMem(qid, GetQueue(qid));
                        }
                    }
                }
                else if (agentData.ParentQueuesSet.Count < queueArr.Length)
                {//the queue has been added
                    // More queues than recorded: each queue not in ParentQueuesSet is made known,
                    // the agent is added to it and QueueMembsUpdated is raised with true.
                    foreach (Queue q in queueArr)
                        if (!agentData.ParentQueuesSet.Contains(q.GetHashCode()))
                        {
                            CheckAndAddQueue(q, q.GetHashCode());
                            agentData.AgAddedAsMemInQ(q.GetHashCode(), q.Number);
                            if (QueueMembsUpdated != null) QueueMembsUpdated(q, GetAgent(dnID), true);
                        }
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error appeared while HandleQueueMembUpdated for dn: {0}", dn != null ? dn.Number : dnID.ToString()), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        /// <summary>
        /// Copies the agent's name, external-agent data and overall queue status into an existing
        /// snapshot; IsLoggedIn is only ever set to true here, never cleared.
        /// </summary>
        private void UpdateAgSnapshotOnAgentAdded(int qID, AgentData agentData)
        {
            if (_qIDAgIDToAgSnashot[qID].TryGetValue(agentData.ID, out AgentSnashot agSht))
            {
                if (agentData.IsAgentLoggedInQ(qID)) agSht.IsLoggedIn = true;
                agSht.IsExternalAgent = agentData.IsExternalAgent;
                agSht.Name = agentData.Name;
                agSht.ExternalAgentNo = agentData.ExternalAgentNo;
                agSht.IsloggedInAllQueus = agentData.QStatus == QueueStatusType.LoggedIn;
            }
        }
        #endregion
        #region Agent/Queue settings change methods
        /// <summary>
        /// Registers each Extension member of the queue as an agent, maps its number and loads its
        /// snapshot; other member types are skipped.
        /// </summary>
        private void LoadQueueMembers(Queue queue)
        {
            int dnID;
            int qID = queue.GetHashCode();
            AgentData agData;
            foreach (DN dn in queue.Members)
            {
                if (dn is Extension)
                {
                    dnID = dn.GetHashCode();
                    _dnNoToID[dn.Number] = dnID;
                    if (!_agIDToAgent.ContainsKey(dnID))
                    {
                        agData = new AgentData(dn as Extension);
                        if (_qIDAgIDToAgSnashot.ContainsKey(qID))
                            UpdateAgSnapshotOnAgentAdded(qID, agData);
                        _agIDToAgent[dnID] = agData;
                    }
                    // Runs for existing agents too, so an agent in several queues collects all
                    // their IDs.
                    _agIDToAgent[dnID].ParentQueuesSet.Add(qID);
                    // A failure for one member is logged and the loop goes on with the next
                    // member.
                    try
                    {
                        LoadAgentSnapshot(queue, dn as Extension, qID, dnID);//load snapshot for queue-agent
                    }
                    catch (Exception er)
                    {
                        Utilities.PrintLogMess(string.Format("An error occurred while loading agent stanpshot for agent: {0} \r\n                                                        of queue: {1}", dn, queue), QStatLogLevel.Error);
                        Utilities.PrintException(er);
                    }
                }
            }
        }
        /// <summary>
        /// Returns null when either argument is null or not known, the cached snapshot when
        /// present, or else one loaded from the statistics.
        /// </summary>
        public AgentSnashot GetLastAgSnapshot(Extension ext, Queue queue)
        {
            if (ext == null || queue == null)
            {
                Utilities.PrintLogMess(string.Format("Cannot obtain the last snapshot for agent:{0} of queue: {1}", ext != null ? ext.Number : "unknown", queue != null ? queue.Number : "unknown"), QStatLogLevel.Error);
                return null;
            }
            if (!_qIDToQueue.ContainsKey(queue.GetHashCode()) || !_agIDToAgent.ContainsKey(ext.GetHashCode()))
            {
                Utilities.PrintLogMess(string.Format("The provided agent is not member of any queues. Agent:{0} of Queue: {1}", ext != null ? ext.Number : "unknown", queue != null ? queue.Number : "unknown"), QStatLogLevel.Error);
                return null;
            }
            int qID, agID; qID = queue.GetHashCode(); agID = ext.GetHashCode();
            try
            {
                lock (_stopEvents)
                {
                    if (_qIDAgIDToAgSnashot.ContainsKey(qID) && _qIDAgIDToAgSnashot[qID].ContainsKey(agID))
                        return _qIDAgIDToAgSnashot[qID][agID];
                    if (_qIDToQueue.ContainsKey(qID) && _agIDToAgent.ContainsKey(agID))//the provided agent is member of queue so fetch stat
                        return LoadAgentSnapshot(queue, ext, qID, agID);
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error occurred while obtaining the last agent snapshot for agent:{0}, queue:{1}", ext != null ? ext.Number : "unknown", queue != null ? queue.Number : "unknown"), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
            return null;
        }
        /// <summary>
        /// Tries to fill the snapshot from the "T0.Q&lt;queue&gt;.A&lt;agent&gt;" statistic; if
        /// HandleAgentSnapshot stored nothing, an empty AgentSnashot is created and stored so
        /// callers always get one.
        /// </summary>
        private AgentSnashot LoadAgentSnapshot(Queue queue, Extension ext, int qID, int agID)
        {
            string statName = string.Format("T0.Q{0}.A{1}", queue.Number, ext.Number);
            HandleAgentSnapshot(GetStatByName(statName), false);

            if (_qIDAgIDToAgSnashot.ContainsKey(qID) && _qIDAgIDToAgSnashot[qID].ContainsKey(agID))
            {
                return _qIDAgIDToAgSnashot[qID][agID];
            }
            if (!_qIDAgIDToAgSnashot.ContainsKey(qID))
                _qIDAgIDToAgSnashot[qID] = new ThreadSafeDictionary<int, AgentSnashot>();
            return _qIDAgIDToAgSnashot[qID][agID] = new AgentSnashot(qID, agID);
        }
        /// <summary>
        /// Prefers call IDs from the current statistic and falls back to those last stored in the
        /// agent's snapshot; returns false if neither has a queue call ID.
        /// </summary>
        public bool GetQueueCallID(DN queue, DN agent, string agNo, ref string queueCallID, ref string agCallID)
        {
            try
            {
                // The statistic name uses agNo, while the agent DN is used only for the snapshot
                // fallback, so a null agent skips that fallback.
                string statName = string.Format("T0.Q{0}.A{1}", queue.Number, agNo);
                Statistics stat = GetStatByName(statName);
                //this is optimization where agent is logged out and pause with no calls servicing and waiting - the stat for agent queue is null
                if (stat.Content.ContainsKey(AgentCounter.QueueCallUID))
                {
                    queueCallID = stat.Content[AgentCounter.QueueCallUID];
                    if (stat.Content.ContainsKey(AgentCounter.PollingCallUID)) agCallID = stat.Content[AgentCounter.PollingCallUID];
                    else agCallID = null;
                    return true;
                }
                // The stored IDs are whatever HandleAgentSnapshot last copied, which may predate
                // the current statistic.
                if (agent != null && _qIDAgIDToAgSnashot.TryGetValue(queue.GetHashCode(), out ThreadSafeDictionary<int, AgentSnashot> agSht)
                    && agSht.TryGetValue(agent.GetHashCode(), out AgentSnashot snapshot) && snapshot.QueueCallID != null)
                {
                    queueCallID = snapshot.QueueCallID;
                    agCallID = snapshot.PollingCallID;
                    return true;
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error occurred while obtaining queue call ID for agent:{0}, queue:{1}", agNo, queue), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
            return false;
        }
        /// <summary>
        /// Scans the queue's agent snapshots and returns the call IDs of the first agent whose
        /// current statistic has the given dialed number and a queue call ID; a null dialedNumber
        /// returns false.
        /// </summary>
        public bool GetQueueCallID(DN queue, string dialedNumber, ref string queueCallID, ref string agCallID, ref int agentID)
        {
            try
            {
                if (dialedNumber != null)
                    if (_qIDAgIDToAgSnashot.TryGetValue(queue.GetHashCode(), out ThreadSafeDictionary<int, AgentSnashot> agSht))
                        foreach (AgentSnashot snapshot in agSht.Values)
                            if (_agIDToAgent.TryGetValue(snapshot.AgentID, out AgentData agData))
                            {
                                Extension ext = agData.Agent;
                                if (ext != null)
                                {
                                    string statName = string.Format("T0.Q{0}.A{1}", queue.Number, ext.Number);
                                    Statistics stat = GetStatByName(statName);
                                    // Written for every agent examined, so on a false return
                                    // agentID holds the last agent checked, or is unchanged if
                                    // none was checked.
                                    agentID = agData.ID;
                                    if (stat.Content.TryGetValue(AgentCounter.DialedNumber, out string dnumber) && dialedNumber.Equals(dnumber) && stat.Content.ContainsKey(AgentCounter.QueueCallUID))
                                    {
                                        queueCallID = stat.Content[AgentCounter.QueueCallUID];
                                        if (stat.Content.ContainsKey(AgentCounter.PollingCallUID)) agCallID = stat.Content[AgentCounter.PollingCallUID];
                                        else agCallID = null;
                                        return true;
                                    }
                                }
                            }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error occurred while obtaining queue call ID for queue:{0}", queue), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
            return false;
        }
        /// <summary>
        /// this function shall be called only when a guieable agend loggin/logsout of queue
        /// </summary>
        /// <param name="logIn"></param>
        /// <param name="agID"></param>
        /// <param name="qID"></param>
        public void SetQueueStatus(bool logIn, int agID, int qID,string agNo, string qNo)
        {
            try
            {
                // Runs under _stopEvents, as the event handlers that change the same agent do.
                lock (_stopEvents)
                {
                    // Requires the agent and its snapshot in this queue to exist already;
                    // otherwise only an error is logged.
                    if (_agIDToAgent.ContainsKey(agID) && _qIDAgIDToAgSnashot.ContainsKey(qID) && _qIDAgIDToAgSnashot[qID].ContainsKey(agID))
                    {
                        AgentSnashot agSnapshot = _qIDAgIDToAgSnashot[qID][agID];
                        agSnapshot.IsLoggedIn = logIn;
                        AgentData agentData = _agIDToAgent[agID];
                        if (logIn)
                            agentData.LogInAgToQueue(qID, qNo, _qIDToQueue);
                        else
                            agentData.LogOutAgentFromQ(qID, qNo, _qIDToQueue);
                        // Raised on every call, even when the login state did not change.
                        if (AgentSnapshotUpdated != null)
                            AgentSnapshotUpdated(agSnapshot);
                    }
                    else
                    {
                        Utilities.PrintLogMess(string.Format("Could not find agent: {0} \r\n                        of queue:{1} while trying to change queuue status to log in/out: {2}", agNo, qNo, logIn), QStatLogLevel.Error);
                    }
                }
            }
            catch (Exception er)
            {
                Utilities.PrintLogMess(string.Format("An error occurred while changing login status for agent: {0} \r\n                                                        of queue: {1} to log in/out: {2}", agNo, qNo, logIn), QStatLogLevel.Error);
                Utilities.PrintException(er);
            }
        }
        /// <summary>
        /// this function returns queuestatus of Extentions
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        public AgentData GetQueueStatus(Extension ext)
        {
            // Looks up by the extension's hash; returns null for an extension that is not a member
            // of any known queue.
            lock (_stopEvents)
            {
                if (_agIDToAgent.ContainsKey(ext.GetHashCode()))
                    return _agIDToAgent[ext.GetHashCode()];
            }
            return null;
        }
        #endregion

        #region properties
        /// <summary>
        /// Only reading this property creates the instance; Initialize must still be called on it.
        /// </summary>
        public static QueueStatProcessor Root
        {
            get
            {
                if (s_QStatProcessor == null) s_QStatProcessor = new QueueStatProcessor();
                return s_QStatProcessor;
            }
        }

        /// <summary>
        /// Statistics by name, filled at initialization and by "T0.Q" insert and update
        /// notifications and emptied by deletes; GetStatByName reads it first.
        /// </summary>
        ThreadSafeDictionary<string, Statistics> _statDict;

        #endregion
        #region  Queue-Agent mapping
        private void ReloadCountersForQueue(Queue queue)
        {
            try//due to change in counters calculation any agent can be added to all counters for queue
            {
            }
            catch (Exception err)
            {
                Utilities.PrintLogMess(string.Format("An error appeared while reloading counters for queue: {0}", queue), QStatLogLevel.Error);
                Utilities.PrintException(err);
            }
        }
        #endregion
    }
}

/*
 * Keeps per-queue call statistics in memory and reads abandoned-call baselines for a queue from
 * the PostgreSQL call-centre tables through Npgsql. QSnapshot holds live counts, cumulative totals
 * and derived rates. Six of its counters stamp LastAbQCallTime whenever they change, and those
 * same six make up UnAnsweredCalls. Its static constructor picks, once per process, whether the
 * abandoned-call queries are filtered by a configured start time. Utilities holds one shared
 * connection built from an INI file, opens it with retries, and routes logging to an optional
 * ILogger; both QSnapshot query methods go through that connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using Npgsql;
using TCX.Configuration;
using System.Threading;

namespace QStatProcessor
{
    public class QSnapshot
    {
        #region constants
        private const string AbQCallsStartPrm = "ABQCALLSSTARTTIME";
        private const string AbQCallsStartDateTimeFormat = "yyyy/MM/dd HH:mm:ss";

        /// <summary>
        /// Counts the queue's visible calls that carry a non-zero no-answer or fail reason. The
        /// second column counts those whose deal_status is 1 or 2, and the third is their latest
        /// time_start. ReadAbandonedCalls reads the columns by position, so their order must stay
        /// as it is.
        /// </summary>
        private const string GetAbandonedCallsQuery = @"select count(*) as abandonedq_calls,  COUNT(CASE WHEN (deal_status = 1 OR deal_status = 2) THEN 1 END) as dealt_abandonedq_calls, max(time_start) as starttime from callcent_queuecalls
	                                where q_num = :to AND (reason_noanswercode <> '0' OR reason_failcode <> '0') AND is_visible = true";
        /// <summary>
        /// Same three columns as the unfiltered query, limited to calls that started after
        /// :startTime. It is chosen only when a start time was configured, so the command must bind
        /// both parameters.
        /// </summary>
        private const string GetAbandonedCallsByTimeQuery = @"select count(*) as abandonedq_calls,  COUNT(CASE WHEN (deal_status = 1 OR deal_status = 2) THEN 1 END) as dealt_abandonedq_calls, max(time_start) as starttime from callcent_queuecalls 
	                                where q_num = :to AND time_start > :startTime AND (reason_noanswercode <> '0' OR reason_failcode <> '0') AND is_visible = true";

        /// <summary>
        /// Latest start time among the same set of abandoned calls, with no counts.
        /// SetLastStartTimeOnAbQCallDelete reads it as column 0.
        /// </summary>
        private const string GetLastAbandonedCallsStartTime = @"select max(time_start) as starttime from callcent_queuecalls
	                                where q_num = :to AND (reason_noanswercode <> '0' OR reason_failcode <> '0') AND is_visible = true";
        private const string GetLastAbandonedCallsStartTimeByTime = @"select max(time_start) as starttime from callcent_queuecalls 
	                                where q_num = :to AND time_start > :startTime AND (reason_noanswercode <> '0' OR reason_failcode <> '0') AND is_visible = true";
        #endregion

        /// <summary>
        /// Set once by the static constructor to the filtered or unfiltered counts query, and
        /// shared by every snapshot.
        /// </summary>
        private static string queryToBeRun;
        /// <summary>
        /// Paired with queryToBeRun: it always has the same filtering as the counts query, so both
        /// methods bind the same parameters.
        /// </summary>
        private static string stGetLastStartTimeQuery;

        private int _callsInWait;
        private int _callsInPoll;
        private int _callsServicingNow;

        private long _droppedInWait;
        private long _reqCallBacks;

        /// <summary>
        /// Calls dropped while waiting in the poll (due to failure to arrive to the free agent)
        /// </summary>
        private long _droppedInPoll;
        private long _callsExpired;
        private long _servicedCalls;

        private long _droppedByQMCalls;

        private long _totalCallsReachedMaxTime;
        private long _totalUserRequestedEnd;
        private long _totalTransfersFailed;
        private long _totalCallsIn;
        private long _totalCallbacksFailed;
        private long _totalCallbacksServiced;
        private long _totalCallsAbandoned;

        private string _statName;
        private Queue _queue;
        private bool _isGlobalStat;
        private double _totalWaitTime;
        private double _totalTalkTime;
        private double _longestWaitTime;

        /// <summary>
        /// Shared by the six unanswered-call setters, ReadAbandonedCalls and
        /// SetLastStartTimeOnAbQCallDelete. Counter changes therefore cannot land between the
        /// baseline capture and the database read.
        /// </summary>
        private object _lockAbCalls;

        /// <summary>
        /// Latches the database read to a single run per snapshot. It is set before the query, so a
        /// failed query is not retried on this instance.
        /// </summary>
        private bool _dbQueryExecuted;

        /// <summary>
        /// DateTime.MinValue means no start time is configured; the query methods check that value
        /// before binding :startTime.
        /// </summary>
        public static DateTime AbQCallsStartTime { get; private set; }

        /// <summary>
        /// Runs once per process before QSnapshot is first used. The chosen queries then stay fixed
        /// until restart, even if the parameter changes later.
        /// </summary>
        static QSnapshot()
        {
            // Acts as the "no filter" marker if the parameter is missing or unreadable.
            AbQCallsStartTime = DateTime.MinValue;

            try
            {
                Parameter prm = PhoneSystem.Root.GetParameterByName(AbQCallsStartPrm);
                if (prm != null)
                {
                    // The value must match year/month/day with a 24-hour time; leading and
                    // trailing spaces are allowed. A parse failure throws into the empty catch, so
                    // the unfiltered queries are used.
                    AbQCallsStartTime = DateTime.ParseExact(prm.Value, AbQCallsStartDateTimeFormat, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowWhiteSpaces);

                    queryToBeRun = GetAbandonedCallsByTimeQuery;
                    stGetLastStartTimeQuery = GetLastAbandonedCallsStartTimeByTime;
                }
            }
            catch
            { }

            // Covers both a missing parameter and any exception above, since neither changes the
            // MinValue marker.
            if (AbQCallsStartTime == DateTime.MinValue)
            {
                queryToBeRun = GetAbandonedCallsQuery;
                stGetLastStartTimeQuery = GetLastAbandonedCallsStartTime;
            }
        }

        /// <summary>
        /// Sets every counter to zero with no queue, and the database read not yet done; the queue
        /// and name are assigned afterwards through the internal setters.
        /// </summary>
        internal QSnapshot()
        {
            _lockAbCalls = new object();

            _callsInWait = 0;
            _droppedInWait = 0;
            _callsInPoll = 0;
            _callsServicingNow = 0;
            _reqCallBacks = 0;
            _droppedInPoll = 0;
            _callsExpired = 0;
            _servicedCalls = 0;
            _droppedByQMCalls = 0;

            _totalCallsReachedMaxTime = _totalUserRequestedEnd = _totalTransfersFailed = _totalCallsIn = 0;
            _totalCallbacksFailed = 0;
            _totalCallbacksServiced = 0;
            _totalCallsAbandoned = 0;

            this._queue = null;
            this._statName = string.Empty;
            this._isGlobalStat = false;

            this._totalTalkTime = 0;
            this._longestWaitTime = 0;
            this._totalWaitTime = 0;

            _dbQueryExecuted = false;
        }


        /// <param name="src">Source object</param>
        /// <param name="dst">Destination object</param>
        internal static void Copy(QSnapshot src, QSnapshot dst)
        {
            // Copies only the live counts, the per-call counters and the two time totals. The
            // Total* outcome counters, callbacks, longest wait, name, queue and global flag in dst
            // are left as they were.
            dst._callsInWait = src._callsInWait;
            dst._droppedInWait = src._droppedInWait;
            dst._callsInPoll = src._callsInPoll;
            dst._callsServicingNow = src._callsServicingNow;
            dst._reqCallBacks = src._reqCallBacks;
            dst._droppedInPoll = src._droppedInPoll;
            dst._callsExpired = src._callsExpired;
            dst._servicedCalls = src._servicedCalls;
            dst._droppedByQMCalls = src._droppedByQMCalls;
            dst._totalTalkTime = src._totalTalkTime;
            dst._totalWaitTime = src._totalWaitTime;
        }

        public int CallsInWait
        {
            get { return _callsInWait; }
            internal set { _callsInWait = value; }
        }

        public int CallsInPoll
        {
            get { return _callsInPoll; }
            internal set { _callsInPoll = value; }
        }

        public int CallsServicingNow
        {
            get { return _callsServicingNow; }
            internal set { _callsServicingNow = value; }
        }

        /// <summary>
        /// One of the six counters summed by UnAnsweredCalls, which use the same pattern: write
        /// under the shared lock and stamp LastAbQCallTime only when the value really changes.
        /// </summary>
        public long DroppedInWait
        {
            get { return _droppedInWait; }
            internal set
            {
                // Re-setting the same value does nothing, so the timestamp marks the last actual
                // change rather than the last refresh.
                if (_droppedInWait != value)
                {
                    lock (_lockAbCalls)
                    {
                        _droppedInWait = value;
                    }

                    // The stamp is UTC so it compares directly with the UTC times loaded from the
                    // database.
                    LastAbQCallTime = DateTime.UtcNow;
                }
            }
        }

        public long CallsReqCallBack
        {
            get { return _reqCallBacks; }
            internal set { _reqCallBacks = value; }
        }

        public long CallsDroppedInPoll
        {
            get { return _droppedInPoll; }
            internal set
            {
                if (_droppedInPoll != value)
                {
                    lock (_lockAbCalls)
                    {
                        _droppedInPoll = value;
                    }

                    LastAbQCallTime = DateTime.UtcNow;
                }
            }
        }

        public long CallsExpired
        {
            get { return _callsExpired; }
            internal set { _callsExpired = value; }
        }

        public long CallsServiced
        {
            get { return _servicedCalls; }
            internal set { _servicedCalls = value; }
        }

        public long CallsDroppedByQM
        {
            get { return _droppedByQMCalls; }
            internal set
            {
                if (_droppedByQMCalls != value)
                {
                    lock (_lockAbCalls)
                    {
                        _droppedByQMCalls = value;
                    }

                    LastAbQCallTime = DateTime.UtcNow;
                }
            }
        }

        public string StatName
        {
            get { return this._statName; }
            internal set { this._statName = value; }
        }

        public Queue Queue
        {
            get { return this._queue; }
            internal set { this._queue = value; }
        }

        public bool IsGlobalStat
        {
            get { return _isGlobalStat; }
            internal set { _isGlobalStat = value; }
        }

        /// <summary>
        /// Amount of seconds callers waited.
        /// </summary>
        public double TotalWaitTime
        {
            get { return _totalWaitTime; }
            internal set { _totalWaitTime = value; }
        }

        /// <summary>
        /// Amount of seconds spent on conversation by members (calls)
        /// </summary>
        public double TotalTalkTime
        {
            get { return _totalTalkTime; }
            internal set { _totalTalkTime = value; }
        }

        /// <summary>
        /// The longets period of time callers waited for
        /// </summary>
        public double LongestWaitTime
        {
            get { return _longestWaitTime; }
            internal set { _longestWaitTime = value; }
        }

        /// <summary>
        /// This setter and the other Total* setters are public, unlike the internal setters above.
        /// This one also takes the lock and stamps the time, because it counts toward
        /// UnAnsweredCalls.
        /// </summary>
        public long TotalCallsReachedMaxTime
        {
            get { return _totalCallsReachedMaxTime; }
            set
            {
                if (_totalCallsReachedMaxTime != value)
                {
                    lock (_lockAbCalls)
                    {
                        _totalCallsReachedMaxTime = value;
                    }

                    LastAbQCallTime = DateTime.UtcNow;
                }
            }
        }


        public long TotalUserRequestedEnd
        {
            get { return _totalUserRequestedEnd; }
            set
            {
                if (_totalUserRequestedEnd != value)
                {
                    lock (_lockAbCalls)
                    {
                        _totalUserRequestedEnd = value;
                    }

                    LastAbQCallTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Plain setter with no lock or timestamp, because failed transfers are not part of
        /// UnAnsweredCalls.
        /// </summary>
        public long TotalTransfersFailed
        {
            get { return _totalTransfersFailed; }
            set { _totalTransfersFailed = value; }
        }

        /// <summary>
        /// Failed callbacks count as unanswered, so a change is locked and stamped like the drop
        /// counters.
        /// </summary>
        public long TotalCallbacksFailed
        {
            get { return _totalCallbacksFailed; }
            set
            {
                if (_totalCallbacksFailed != value)
                {
                    lock (_lockAbCalls)
                    {
                        _totalCallbacksFailed = value;
                    }

                    LastAbQCallTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Serviced callbacks feed AnsweredCalls and are not stamped.
        /// </summary>
        public long TotalCallbacksServiced
        {
            get { return _totalCallbacksServiced; }
            set { _totalCallbacksServiced = value; }
        }

        public long TotalCallsAbandoned
        {
            get { return _totalCallsAbandoned; }
            set { _totalCallsAbandoned = value; }
        }

        public long TotalCallsIn
        {
            get { return this._totalCallsIn; }
            set { this._totalCallsIn = value; }
        }

        /// <summary>
        /// Number of abandoned calls the database already held when ReadAbandonedCalls ran. It is
        /// captured together with BaseUnAnsweredQCalls.
        /// </summary>
        public long AbandondedQCallsInitValue { get; set; }
        public long DealtWithAbQCallsInitvalue { get; private set; }
        /// <summary>
        /// Changed by the unanswered-counter setters and by both database reads. It is
        /// DateTime.MinValue when the database has no matching call.
        /// </summary>
        public DateTime LastAbQCallTime { get; private set; }

        /// <summary>
        /// Loads the database baseline for this queue once. It does nothing until a queue is
        /// assigned, and nothing after the first run.
        /// </summary>
        internal void ReadAbandonedCalls()
        {
            if (_queue == null || _dbQueryExecuted)
                return;

            _dbQueryExecuted = true;

            // Reopens the shared connection on demand; OpenDBConn retries and then throws, which
            // leaves _dbQueryExecuted already true.
            if (Utilities.DbCon.State != ConnectionState.Open)
                Utilities.OpenDBConn(Utilities.DbCon);

            using (NpgsqlCommand cmd = new NpgsqlCommand(queryToBeRun, Utilities.DbCon))
            {
                Utilities.PrintLogMess(string.Format("Get abandond queue calls for queue: {0}", Queue), QStatLogLevel.Debug);

                cmd.CommandTimeout = 180; //3 mins
                // Parameters are bound in the order the query expects: "to" at index 0, and
                // "startTime" at index 1 only when the filtered query was chosen.
                cmd.Parameters.Add(new NpgsqlParameter("to", DbType.String));
                cmd.Parameters[0].Value = _queue.Number;

                if (AbQCallsStartTime != DateTime.MinValue)
                {
                    cmd.Parameters.Add(new NpgsqlParameter("startTime", DbType.DateTime));
                    cmd.Parameters[1].Value = AbQCallsStartTime;
                }

                // The lock covers both the in-memory baseline and the read, so a counter that
                // changes meanwhile waits and is not counted twice.
                lock (_lockAbCalls)
                {
                    // Stores the in-memory unanswered total at the moment the database count is
                    // taken, pairing the two figures.
                    BaseUnAnsweredQCalls = UnAnsweredCalls;

                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        // An aggregate query returns one row, so the loop body runs once. An empty
                        // match still yields a row, with counts of 0 and a NULL time.
                        while (reader.Read())
                        {
                            AbandondedQCallsInitValue = reader.GetInt64(0);
                            DealtWithAbQCallsInitvalue = reader.GetInt64(1);

                            // max(time_start) is NULL when no call matches. The time is then reset
                            // to MinValue instead of calling GetDateTime on DBNull.
                            object stObj = reader.GetValue(2);
                            if (stObj is DBNull == false)
                                LastAbQCallTime = reader.GetDateTime(2).ToUniversalTime();
                            else
                                LastAbQCallTime = DateTime.MinValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes only LastAbQCallTime from the database, leaving the counts alone. It has no
        /// run-once latch, so every call queries again.
        /// </summary>
        public void SetLastStartTimeOnAbQCallDelete()
        {
            if (_queue == null)
                return;

            if (Utilities.DbCon.State != ConnectionState.Open)
                Utilities.OpenDBConn(Utilities.DbCon);

            // Uses the same start-time filtering as the counts query, so a deleted call before the
            // configured start has no effect either way.
            using (NpgsqlCommand cmd = new NpgsqlCommand(stGetLastStartTimeQuery, Utilities.DbCon))
            {
                Utilities.PrintLogMess(string.Format("Get last abandoned queue call start time for queue: {0}", Queue), QStatLogLevel.Debug);

                cmd.CommandTimeout = 180; //3 mins
                cmd.Parameters.Add(new NpgsqlParameter("to", DbType.String));
                cmd.Parameters[0].Value = _queue.Number;

                if (AbQCallsStartTime != DateTime.MinValue)
                {
                    cmd.Parameters.Add(new NpgsqlParameter("startTime", DbType.DateTime));
                    cmd.Parameters[1].Value = AbQCallsStartTime;
                }

                // Taken so the new time does not interleave with a counter setter stamping
                // LastAbQCallTime.
                lock (_lockAbCalls)
                {
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object stObj = reader.GetValue(0);
                            if (stObj is DBNull == false)
                                LastAbQCallTime = reader.GetDateTime(0).ToUniversalTime();
                            else
                                LastAbQCallTime = DateTime.MinValue;
                        }
                    }
                }
            }
        }

        public double AvTalkTime
        {
            get
            {
                // A total equal to double.MaxValue (the value StringToDouble returns for empty or
                // unparsable text) gives 0, as does a snapshot with no serviced calls.
                if (_totalTalkTime != double.MaxValue && _servicedCalls != 0)
                {
                    return _totalTalkTime / _servicedCalls;
                }
                else
                    return 0;
            }
        }

        public double AvWaitTime
        {
            get
            {
                // Divides by serviced plus unanswered calls, not AnsweredCalls, so serviced
                // callbacks are left out. For example, 120 seconds over 5 serviced and 3
                // unanswered calls gives 15.
                if (_totalWaitTime != double.MaxValue)
                {
                    long allCalls = _servicedCalls + UnAnsweredCalls;

                    if (allCalls == 0)
                        return 0;

                    return _totalWaitTime / allCalls;
                }
                else
                    return 0;
            }
        }

        public long AnsweredCalls
        {
            // Direct services plus serviced callbacks.
            get { return _servicedCalls + _totalCallbacksServiced; }
        }

        public long UnAnsweredCalls
        {
            // These six terms are exactly the counters whose setters take the lock and stamp
            // LastAbQCallTime.
            get { return _droppedInPoll + _droppedInWait + _totalCallsReachedMaxTime + _totalUserRequestedEnd + _totalCallbacksFailed + _droppedByQMCalls; }
        }

        public int AbandonRate
        {
            get {
                // Avoids dividing 0 by 0 when nothing has been answered or lost yet.
                if (AnsweredCalls == 0 && UnAnsweredCalls == 0)
                    return 0;

                // Percentage truncated toward zero by the int cast. For example, 3 unanswered and
                // 9 answered gives 3/12 × 100 = 25, and 1 unanswered with 2 answered gives 33.
                return (int)(((double)UnAnsweredCalls / (UnAnsweredCalls + AnsweredCalls)) * 100.0);
            }
        }

        public long CallersInQueue
        {
            // Live occupancy: calls waiting, calls being offered and calls being served right now.
            get { return _callsInPoll + _callsInWait + _callsServicingNow; }
        }

        /// <summary>
        /// Value of UnAnsweredCalls taken inside the lock when the database baseline was read; it
        /// stays 0 until ReadAbandonedCalls runs.
        /// </summary>
        public long BaseUnAnsweredQCalls { get; private set; }

        public override string ToString()
        {
            // Writes the live counters as an XML-like fragment. Totals, times and derived rates
            // are not included.
            const string format = "<q_{0}><in_w v=\"{1}\"/><dw v=\"{2}\"/><in_p v=\"{3}\"/><srvn v=\"{4}\"/><rc_bks v=\"{5}\"/><dp v=\"{6}\"/><ce v=\"{7}\"/><sc v=\"{8}\"/><dpqm v=\"{9}\"/><is_gb v=\"{10}\"/></q_{0}>";
            // Without a queue, the tag uses the stat name with every "T0.Q" removed. For example,
            // "T0.Q800" gives <q_800>.
            return string.Format(format, Queue != null ? Queue.Number : _statName.Replace("T0.Q", string.Empty), _callsInWait,
                                    _droppedInWait, _callsInPoll,
                                    _callsServicingNow, _reqCallBacks, _droppedInPoll, _callsExpired, _servicedCalls, _droppedByQMCalls, _isGlobalStat);
        }

        public override int GetHashCode()
        {
            // Snapshots of the same queue hash alike; a snapshot with no queue falls back to
            // identity hashing.
            if (_queue != null)
                return _queue.GetHashCode();
            else
                return base.GetHashCode();
        }

    }

    #region class Utilites

    /// <summary>
    /// Holds process-wide state: one shared Npgsql connection and one optional logger, used by
    /// every QSnapshot.
    /// </summary>
    internal static class Utilities
    {
        static NpgsqlConnection st_DBConn;
        static ILogger s_Logger;

        /// <summary>
        /// Builds the connection, but does not open it, from the INI settings. Any failure is
        /// swallowed and leaves the field null.
        /// </summary>
        static Utilities()
        {
            try
            {
                st_DBConn = new NpgsqlConnection(GetConnStr());
            }
            catch { }
        }

        public static NpgsqlConnection DbCon
        {
            get { return st_DBConn; }
        }

        /// <summary>
        /// Returns an open reader that the caller must dispose, or null after logging the query and
        /// the exception.
        /// </summary>
        internal static NpgsqlDataReader ExecDRQuery(string query)
        {
            try
            {
                if (st_DBConn.State != ConnectionState.Open)
                    OpenDBConn(st_DBConn);

                using (NpgsqlCommand cmd = new NpgsqlCommand(query, st_DBConn))
                {
                    // The command is disposed on return, but the reader it produced stays open on
                    // the shared connection.
                    return cmd.ExecuteReader();
                }
            }
            catch (Exception ex)
            {
                PrintLogMess(string.Format("An error occurred while executing the following query:{0}", query), QStatLogLevel.Error);
                PrintException(ex);
            }

            return null;
        }

        /// <summary>
        /// Makes up to five attempts, closing the connection and sleeping 3 seconds after each
        /// failure. That adds about 15 seconds in all before the last exception is rethrown.
        /// </summary>
        internal static void OpenDBConn(NpgsqlConnection dBConn)
        {
            Exception lastEx = null;
            int attempt = 0;

            do
            {
                // Cleared each pass, so a successful attempt ends the loop.
                lastEx = null;

                try
                {
                    dBConn.Open();
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    dBConn.Close();
                    Thread.Sleep(3000);
                    attempt++;
                }
            }
            while (lastEx != null && attempt != 5);

            // Reached only after the fifth failure, so callers see the final error.
            if (lastEx != null)
                throw lastEx;
        }

        /// <summary>
        /// Errors while closing are logged, not thrown. The static field still refers to the
        /// disposed connection afterwards.
        /// </summary>
        internal static void CloseDBConn()
        {
            try
            {
                if (st_DBConn != null)
                {
                    st_DBConn.Close();
                    st_DBConn.Dispose();
                }
            }
            catch (Exception ex)
            {
                PrintLogMess("An error occurred while closing the DB connection", QStatLogLevel.Error);
                PrintException(ex);
            }
        }

        /// <summary>
        /// Reads host, port, user, password and database name from the ConfService section of an
        /// INI file below the application path. A missing key becomes an empty value in the string.
        /// </summary>
        private static string GetConnStr()
        {
            const string PbxIniRelPath = @"Bin\3CXPhoneSystem.ini";
            const string connectionStrFormat = "Server={0};Port={1};User Id={2};Password={3};Database={4};";

            string filePath = System.IO.Path.Combine(AppPath, PbxIniRelPath);
            // Keys are read one by one, so each read opens the file through the Win32 profile API.
            return string.Format(connectionStrFormat, GetPrivateProfileSectString("ConfService", "DBHost", filePath, string.Empty),
                                                        GetPrivateProfileSectString("ConfService", "DBPort", filePath, string.Empty),
                                                        GetPrivateProfileSectString("ConfService", "dbUser", filePath, string.Empty),
                                                        GetPrivateProfileSectString("ConfService", "dbPassword", filePath, string.Empty),
                                                        GetPrivateProfileSectString("ConfService", "DBName", filePath, string.Empty));
        }

        internal static ILogger Log
        {
            get { return s_Logger; }
            set { s_Logger = value; }
        }

        /// <summary>
        /// Logging is a no-op until Log is assigned, so early calls are lost silently.
        /// </summary>
        internal static void PrintLogMess(string mess, QStatLogLevel logLevel)
        {
            if (s_Logger != null)
            {
                s_Logger.Print(mess, logLevel);
            }
        }

        internal static void PrintException(Exception ex)
        {
            if (s_Logger != null)
            {
                s_Logger.Exception(ex);
            }
        }

        /// <summary>
        /// Returns int.MaxValue as a "no value" marker for empty, unparsable or overflowing text.
        /// For example, " 42 " gives 42 and "abc" gives int.MaxValue.
        /// </summary>
        internal static int StringToInt(string str)
        {
            // A null string fails this check, then throws at Trim inside the try, so it also
            // yields MaxValue.
            if (str == string.Empty)
                return int.MaxValue;

            int num = Int32.MaxValue;
            try
            {
                // Int32.Parse uses the current culture; surrounding whitespace is trimmed first.
                num = Int32.Parse(str.Trim());
            }
            catch { }

            return num;
        }

        /// <summary>
        /// Same rules as StringToInt, with Int64.MaxValue as the marker.
        /// </summary>
        internal static long StringToInt64(string str)
        {
            if (str == string.Empty)
                return Int64.MaxValue;

            long num = Int64.MaxValue;
            try
            {
                num = long.Parse(str.Trim());
            }
            catch { }

            return num;
        }

        /// <summary>
        /// Same rules again, with double.MaxValue as the marker; AvTalkTime and AvWaitTime test for
        /// that value.
        /// </summary>
        internal static double StringToDouble(string str)
        {
            if (str == string.Empty)
                return double.MaxValue;

            double num = double.MaxValue;
            try
            {
                num = Double.Parse(str.Trim());
            }
            catch { }

            return num;
        }

        #region private static members

        private static string AppPath
        {
            get { return GenericUtilsNet.GlobalProperties.AppPath; }
        }

        /// <summary>
        /// Binds the ANSI variant, so the returned bytes are in the system code page.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA")]
        private static extern int GetPrivateProfileString(string lpAppName, string keyName, string def, Byte[] lpReturnedString, int size, string filePath);

        /// <summary>
        /// Returns the key's value, or defaultStr if the key or file is missing.
        /// </summary>
        private static string GetPrivateProfileSectString(string sectName, string keyName, string filePath, string defaultStr)
        {

            string strRes = string.Empty;

            const int MaxLen = 255;
            // Values longer than the buffer are cut off by the API.
            byte[] buf = new byte[MaxLen];

            try
            {
                GetPrivateProfileString(sectName, keyName, defaultStr, buf, buf.Length, filePath);

                // Encoding.Default matches the ANSI entry point on Windows.
                string buffAsStr = System.Text.Encoding.Default.GetString(buf);

                // The API ends the text with a NUL and the rest of the buffer is zero, so the
                // first piece is the value. An empty result gives an empty string.
                string[] words = buffAsStr.Split('\0');
                if (words.Length > 0)
                    strRes = words[0];
            }
            catch (Exception e)
            {
                throw e;
            }

            return strRes;
        }

        #endregion

        /// <summary>
        /// Writes a hidden extension property only when it is missing or holds another value, and
        /// returns true in that case. The params array serves as an internal retry flag.
        /// </summary>
        internal static bool CreateOrUpdateProp(Extension ext, string propName, string descr, string val, params bool[] throwEx)
        {
            bool bRes = false;
            try
            {
                DNProperty specProp = ext.GetPropertyByName(propName);
                // Skipping equal values avoids saving an unchanged extension.
                if (specProp == null || specProp.Value != val)
                {
                    bRes = true;
                    ext.SetProperty(propName, val, PropertyType.HiddenFromUI, descr);
                    ext.Save();
                }
            }
            catch (Exception ex)
            {
                // The flag is present only on the retry, so a second failure propagates instead of
                // recursing forever.
                if (throwEx.Length > 0)
                    throw ex;

                // Reloads the extension before the single retry, so the write starts again from
                // freshly read state.
                ext.Refresh();
                CreateOrUpdateProp(ext, propName, descr, val, true);
            }

            return bRes;
        }
    }

    #endregion
}

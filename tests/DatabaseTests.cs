/*
 * Checks the processor's figures that come from the callcent_queuecalls table together with those
 * from published statistics. Each test first deletes the rows for its own queue number and inserts
 * calls through Call. It then saves the queue, publishes its statistic, waits for the snapshot the
 * processor raises, and compares its fields. All the tests share the fixture's single processor.
 * Job13 stops that processor, and the name-ordered run places it after every other test.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using Npgsql;
using NpgsqlTypes;
using QStatProcessor;
using TCX.Configuration;
using Xunit;
using static QStatProcessor.Tests.ProcessorFixture;

namespace QStatProcessor.Tests
{
    /// <summary>
    /// The jobs that read the phone system's database, the one that stubs/start-db.sh starts.
    /// </summary>
    public partial class ProcessorTests
    {
        /// <summary>
        /// Pooling is off, so each Sql call opens and closes its own physical connection.
        /// </summary>
        const string ConnectionString = "Host=localhost;Port=5432;Username=qstat;Password=qstat;Database=qstat;Pooling=false";
        /// <summary>
        /// A fixed UTC instant that the tests place calls around and compare against
        /// LastAbQCallTime.
        /// </summary>
        static readonly DateTime LastCall = new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc);

        static void Sql(string sql, params object[] values)
        {
            using (var con = new NpgsqlConnection(ConnectionString))
            using (var cmd = new NpgsqlCommand(sql, con))
            {
                // Values bind to @p0, @p1 and so on, in order. A DateTime is sent explicitly as
                // timestamptz, and every other value gets the type Npgsql infers from it.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.Add(values[i] is DateTime
                        ? new NpgsqlParameter("p" + i, NpgsqlDbType.TimestampTz) { Value = values[i] }
                        : new NpgsqlParameter("p" + i, values[i]));
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        static void Call(string qNum, DateTime start, int noAnswerCode, int failCode = 0, int dealStatus = 0, bool visible = true)
        {
            // By default a call is visible, has fail code 0 and has deal status 0.
            Sql("insert into callcent_queuecalls (q_num, time_start, reason_noanswercode, reason_failcode, deal_status, is_visible) values (@p0, @p1, @p2, @p3, @p4, @p5)",
                qNum, start, noAnswerCode, failCode, dealStatus, visible);
        }

        QSnapshot WaitForQueueStat(string qNo)
        {
            // Queue snapshots are raised asynchronously, so this polls for up to ten seconds,
            // skips global snapshots and returns the earliest matching one.
            Assert.True(WaitFor(() => _fx.QueueStats.Any(s => !s.IsGlobalStat && s.Queue?.Number == qNo)));
            return _fx.QueueStats.First(s => !s.IsGlobalStat && s.Queue?.Number == qNo);
        }

        [Fact]
        public void Job02_QueueStatistic_RaisesSnapshotWithDatabaseFigures()
        {
            Sql("delete from callcent_queuecalls where q_num = @p0", "900");
            // Of these five calls, the test expects two to count as abandoned: the one an hour
            // before LastCall (no-answer code 1, dealt with) and the one at LastCall (fail code
            // 2). The call dated years earlier predates the fixture's ABQCALLSSTARTTIME parameter,
            // the one at +1h has neither code, and the one at +2h is hidden. That gives 2
            // abandoned, 1 dealt with, and LastCall as the latest.
            Call("900", LastCall.AddHours(-1), 1, dealStatus: 1);
            Call("900", LastCall, 0, failCode: 2);
            Call("900", new DateTime(2019, 6, 1, 0, 0, 0, DateTimeKind.Utc), 1, dealStatus: 2);
            Call("900", LastCall.AddHours(1), 0);
            Call("900", LastCall.AddHours(2), 1, visible: false);
            NewQueue("900");

            Publish("T0.Q900", ("CurCallsWaiting", "1"), ("CurCallsPolling", "1"), ("CurCallsServicing", "2"),
                ("TotalCallsServiced", "6"), ("TotalCallsDroppedInWait", "1"), ("TotalNoAgentsEnded", "1"),
                ("TotalServicingTime", "600"), ("TotalWaitingTime", "400"));
            QSnapshot snapshot = WaitForQueueStat("900");

            // The expected figures fit these counters: 6 answered from TotalCallsServiced, and 2
            // unanswered from 1 dropped in wait plus 1 ended with no agents. That makes an abandon
            // rate of 2 of 8 calls, or 25. Average talk is 600/6 = 100, average wait is 400/8 =
            // 50, and callers are 1 waiting + 1 polling + 2 servicing = 4.
            Assert.Equal((6L, 2L, 25), (snapshot.AnsweredCalls, snapshot.UnAnsweredCalls, snapshot.AbandonRate));
            Assert.Equal((100.0, 50.0, 4L), (snapshot.AvTalkTime, snapshot.AvWaitTime, snapshot.CallersInQueue));
            Assert.Equal((2L, 1L, 2L), (snapshot.AbandondedQCallsInitValue, snapshot.DealtWithAbQCallsInitvalue, snapshot.BaseUnAnsweredQCalls));
            Assert.Equal(LastCall, snapshot.LastAbQCallTime);
        }

        [Fact]
        public void Job03_GlobalSnapshot_SumsEveryQueuesChanges()
        {
            // The global snapshot is one object updated in place, so the test keeps a reference to
            // it and records its counts before publishing.
            QSnapshot global = _root.GetLastQueueSnapshot(-1);
            int waiting = global.CallsInWait;
            long serviced = global.CallsServiced;
            NewQueue("910");
            NewQueue("911");

            Publish("T0.Q910", ("CurCallsWaiting", "2"), ("TotalCallsServiced", "4"));
            Publish("T0.Q911", ("CurCallsWaiting", "3"), ("TotalCallsServiced", "5"));
            // Waiting 2 + 3 and serviced 4 + 5 add 5 and 9 to the totals. Republishing Q910 with 1
            // waiting brings the total to the baseline plus 4, so a queue's new figures replace
            // its earlier share rather than adding to it.
            Assert.True(WaitFor(() => global.CallsInWait == waiting + 5 && global.CallsServiced == serviced + 9));
            Publish("T0.Q910", ("CurCallsWaiting", "1"));
            Assert.True(WaitFor(() => global.CallsInWait == waiting + 4));

            Assert.True(global.IsGlobalStat);
            Assert.Contains(global, _fx.QueueStats);
        }

        [Fact]
        public void Job05_GetLastQueueSnapshot_BuildsKnownQueuesSnapshot()
        {
            Sql("delete from callcent_queuecalls where q_num = @p0", "920");
            Call("920", LastCall, 1, dealStatus: 2);

            // Queue 920 was saved and its statistic published in the fixture, so this snapshot is
            // built on request from 4 waiting and 7 serviced. It also includes the one call
            // inserted here with deal status 2, which counts as both abandoned and dealt with. A
            // snapshot built this way is not raised as an event, and a queue that was never saved
            // gives null.
            QSnapshot snapshot = _root.GetLastQueueSnapshot(_fx.Queue920.GetHashCode());
            Assert.Equal((4, 7L), (snapshot.CallsInWait, snapshot.CallsServiced));
            Assert.Equal((1L, 1L, LastCall), (snapshot.AbandondedQCallsInitValue, snapshot.DealtWithAbQCallsInitvalue, snapshot.LastAbQCallTime));
            Assert.DoesNotContain(snapshot, _fx.QueueStats);
            Assert.Null(_root.GetLastQueueSnapshot(new Queue().GetHashCode()));
        }

        [Fact]
        public void Job12_SetLastStartTimeOnAbQCallDelete_ReadsLatestRemainingCall()
        {
            Sql("delete from callcent_queuecalls where q_num = @p0", "930");
            Call("930", LastCall.AddHours(-1), 1);
            Call("930", LastCall, 1);
            NewQueue("930");
            Publish("T0.Q930", ("CurCallsWaiting", "1"));
            QSnapshot snapshot = WaitForQueueStat("930");
            Assert.Equal(LastCall, snapshot.LastAbQCallTime);

            // Once the latest abandoned call is deleted, SetLastStartTimeOnAbQCallDelete reads the
            // latest remaining one, an hour earlier. With no call left it falls back to
            // DateTime.MinValue.
            Sql("delete from callcent_queuecalls where q_num = @p0 and time_start = @p1", "930", LastCall);
            snapshot.SetLastStartTimeOnAbQCallDelete();
            Assert.Equal(LastCall.AddHours(-1), snapshot.LastAbQCallTime);

            Sql("delete from callcent_queuecalls where q_num = @p0", "930");
            snapshot.SetLastStartTimeOnAbQCallDelete();
            Assert.Equal(DateTime.MinValue, snapshot.LastAbQCallTime);
        }

        /// <summary>
        /// Ends the shared processor, so its name sorts it last.
        /// </summary>
        [Fact]
        public void Job13_Stop_ClosesConnectionAndHandlesNoLaterEvent()
        {
            // The connection is reached through reflection on Utilities.DbCon. After Stop it is
            // closed, and a statistic published later still leaves the snapshot at 1 waiting three
            // seconds on.
            NewQueue("940");
            Publish("T0.Q940", ("CurCallsWaiting", "1"));
            QSnapshot snapshot = WaitForQueueStat("940");
            var connection = (NpgsqlConnection)typeof(QSnapshot).Assembly.GetType("QStatProcessor.Utilities").GetProperty("DbCon").GetValue(null);
            Assert.Equal(ConnectionState.Open, connection.State);

            _root.Stop();
            Assert.Equal(ConnectionState.Closed, connection.State);
            Publish("T0.Q940", ("CurCallsWaiting", "2"));
            Thread.Sleep(3000);
            Assert.Equal(1, snapshot.CallsInWait);
        }
    }
}

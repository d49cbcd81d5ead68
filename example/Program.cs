/*
 * Runs the queue statistics processor end to end against the phone system's configuration API and
 * a local PostgreSQL database. It attaches console printers to the processor's queue, agent and
 * membership events, then initializes it. It then writes two abandoned calls for queue 700, saves
 * two extensions and the queue, and publishes a queue statistic and an agent statistic. Pauses
 * between the steps give the processor time to handle the resulting notifications on its own
 * thread. At the end it logs extension 201 out of queue 700, prints the last global and agent
 * snapshots, and stops the processor.
 */
using System;
using System.Threading;
using Npgsql;
using QStatProcessor;
using TCX.Configuration;

namespace QStatExample
{
    /// <summary>
    /// Plays the caller's part and the phone system's part (through the stand-in in stubs/).
    /// </summary>
    class Program
    {
        class ConsoleLogger : ILogger
        {
            public void Print(string s, QStatLogLevel level) => Console.WriteLine($"  log {level}: {s}");
            public void Exception(Exception ex) => Console.WriteLine($"  log exception: {ex.Message}");
        }

        /// <summary>
        /// A global snapshot has no queue of its own, so the ternary prints "(all)" instead of
        /// reading s.Queue, and the figures read from the database are left out for it.
        /// </summary>
        static void Print(QSnapshot s) => Console.WriteLine(
            $"Queue {(s.IsGlobalStat ? "(all)" : s.Queue.Number)}: callers {s.CallersInQueue}, answered {s.AnsweredCalls}, " +
            $"unanswered {s.UnAnsweredCalls}, abandon rate {s.AbandonRate}%, av talk {s.AvTalkTime}s, av wait {s.AvWaitTime}s" +
            (s.IsGlobalStat ? "" : $", abandoned in db {s.AbandondedQCallsInitValue} (dealt with {s.DealtWithAbQCallsInitvalue}, last {s.LastAbQCallTime:u})"));

        static void Print(AgentSnashot s) => Console.WriteLine(
            $"Agent {s.Name} in queue {s.Queue.Number}: logged in {s.IsLoggedIn}, calls {s.ServicedCalls}, talk {s.TotalTalkTime}s, call {s.QueueCallID}");

        static void Main()
        {
            QueueStatProcessor root = QueueStatProcessor.Root;
            root.QueueStatUpdated += Print;
            root.AgentSnapshotUpdated += Print;
            root.QueueMembsUpdated += (q, dn, added) => Console.WriteLine($"Queue {q.Number}: member {dn.Number} {(added ? "joined" : "left")}");
            root.Initialize(new ConsoleLogger(), true);

            // The phone system: two abandoned calls of today in its database, one dealt with,
            // and a queue with two extensions.
            using (var con = new NpgsqlConnection("Host=localhost;Port=5432;Username=qstat;Password=qstat;Database=qstat"))
            using (var cmd = new NpgsqlCommand("delete from callcent_queuecalls where q_num = @q; " +
                "insert into callcent_queuecalls (q_num, time_start, reason_noanswercode, deal_status) values (@q, @first, 1, 1), (@q, @last, 1, 0)", con))
            {
                // The parameters bind by name to @q, @first and @last, and the queue number
                // matches the queue saved below, so the processor finds these rows for it.
                cmd.Parameters.AddWithValue("q", "700");
                cmd.Parameters.AddWithValue("first", DateTime.Today.AddHours(9));
                cmd.Parameters.AddWithValue("last", DateTime.Today.AddHours(11));
                con.Open();
                cmd.ExecuteNonQuery();
            }
            // The extensions are saved before the queue because Queue.Members keeps only their
            // IDs. On the queue's first save, each member whose membership changed is also sent as
            // an updated extension after the queue.
            var ann = new Extension { Number = "201", FirstName = "Ann", LastName = "Lee" };
            var bo = new Extension { Number = "202", FirstName = "Bo", LastName = "Ng" };
            ann.Save();
            bo.Save();
            var queue = new Queue { Number = "700", Members = new DN[] { ann, bo } };
            queue.Save();
            // The processor handles notifications about a second after they are raised, so this
            // pause lets the saves be processed before statistics for them arrive.
            Thread.Sleep(2500);

            // T0.Q700 carries queue 700's counters, and T0.Q700.A201 below carries agent 201's
            // counters within that queue. Each Publish sends an inserted notification the first
            // time a name is published and an updated one after that.
            var queueStat = new Statistics("T0.Q700");
            queueStat.Content["CurCallsWaiting"] = "2";
            queueStat.Content["CurCallsServicing"] = "1";
            queueStat.Content["TotalCallsServiced"] = "6";
            queueStat.Content["TotalCallsDroppedInWait"] = "2";
            queueStat.Content["TotalServicingTime"] = "720";
            queueStat.Content["TotalWaitingTime"] = "240";
            queueStat.Publish();
            var agentStat = new Statistics("T0.Q700.A201");
            agentStat.Content["TotalCallsServiced"] = "4";
            agentStat.Content["TotalTalkTime"] = "500";
            agentStat.Content["QueueCallUID"] = "call-17";
            agentStat.Publish();
            Thread.Sleep(2500);

            // Logs extension 201 out of queue 700 alone. The IDs come from GetHashCode, which
            // returns each DN's lifelong ID, and the matching numbers are passed alongside them.
            root.SetQueueStatus(false, ann.GetHashCode(), queue.GetHashCode(), ann.Number, queue.Number);
            Console.WriteLine("Last snapshots:");
            // The value -1 selects the global snapshot that sums every queue. Bo has no published
            // statistic, yet as a member of queue 700 he still gets a snapshot built on request.
            Print(root.GetLastQueueSnapshot(-1));
            Print(root.GetLastAgSnapshot(ann, queue));
            Print(root.GetLastAgSnapshot(bo, queue));
            // Stop closes the processor's database connection, and events raised after it are not
            // handled.
            root.Stop();
        }
    }
}

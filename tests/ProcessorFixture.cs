using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using QStatProcessor;
using TCX.Configuration;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCaseOrderer("QStatProcessor.Tests.ByNameOrderer", "QStatProcessor.Tests")]

namespace QStatProcessor.Tests
{
    /// <summary>
    /// The caller's logger: keeps every message.
    /// </summary>
    public class ListLogger : ILogger
    {
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public void Print(string s, QStatLogLevel level) => Messages.Enqueue(level + ": " + s);

        public void Exception(Exception ex) => Messages.Enqueue("Exception: " + ex);
    }

    /// <summary>
    /// The processor is a process-wide singleton that initializes once: the phone system is set up,
    /// the processor initialized and its events recorded here, once for all the tests.
    /// </summary>
    public class ProcessorFixture
    {
        public ProcessorFixture()
        {
            Ext101 = NewExtension("101", "800");
            Ext102 = new Extension { Number = "102", FirstName = "Bo", LastName = "Ng" };
            Ext102.SetProperty("EXTERNALAGENT_NUMBER", "+4420", PropertyType.HiddenFromUI, "");
            Ext102.Save();
            Queue800 = NewQueue("800", Ext101, Ext102);
            // Read once, when the first snapshot is made: abandoned calls before it don't count.
            new Parameter("ABQCALLSSTARTTIME", "2020/01/01 00:00:00").Save();
            Queue920 = NewQueue("920");
            Publish("T0.Q920", ("CurCallsWaiting", "4"), ("TotalCallsServiced", "7"));

            var root = QueueStatProcessor.Root;
            root.QueueStatUpdated += s => QueueStats.Enqueue(s);
            root.AgentSnapshotUpdated += s => AgentStats.Enqueue(s);
            root.QueueMembsUpdated += (q, dn, added) => MembUpdates.Enqueue($"{q?.Number} {dn?.Number} {added}");
            root.QueueUpdated += (q, isNew) => QueueUpdates.Enqueue($"{q.Number} {isNew}");
            root.QueueDeleted += q => QueueUpdates.Enqueue($"{q.Number} deleted");
            root.Initialize(Log, true);
        }

        public ListLogger Log { get; } = new ListLogger();
        public Extension Ext101 { get; }
        public Extension Ext102 { get; }
        public Queue Queue800 { get; }
        public Queue Queue920 { get; }
        public ConcurrentQueue<QSnapshot> QueueStats { get; } = new ConcurrentQueue<QSnapshot>();
        public ConcurrentQueue<AgentSnashot> AgentStats { get; } = new ConcurrentQueue<AgentSnashot>();
        public ConcurrentQueue<string> MembUpdates { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> QueueUpdates { get; } = new ConcurrentQueue<string>();

        public static Extension NewExtension(string number, string loggedInQueues = null)
        {
            var ext = new Extension { Number = number, FirstName = "Agent", LastName = number };
            if (loggedInQueues != null)
                ext.SetProperty(AgentData.LoggedInQueuesPropName, loggedInQueues, PropertyType.HiddenFromUI, "");
            ext.Save();
            return ext;
        }

        public static Queue NewQueue(string number, params DN[] members)
        {
            var queue = new Queue { Number = number, Members = members };
            queue.Save();
            return queue;
        }

        /// <summary>
        /// Publishes the statistic with these counters changed.
        /// </summary>
        public static void Publish(string statName, params (string key, string value)[] counters)
        {
            var stat = PhoneSystem.Root.CreateStatistics(statName);
            foreach (var (key, value) in counters)
                stat.Content[key] = value;
            stat.Publish();
        }

        /// <summary>
        /// The extension as the phone system has it saved now.
        /// </summary>
        public static Extension Saved(Extension ext) => (Extension)PhoneSystem.Root.GetDNByNumber(ext.Number);

        public static string LoggedInQueues(Extension ext) => Saved(ext).GetPropertyByName(AgentData.LoggedInQueuesPropName)?.Value;

        /// <summary>
        /// The processor handles events on its own thread, a second or so later.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Saves the queue with these members and waits until the processor has each of them.
        /// </summary>
        public static void SetMembers(Queue queue, params Extension[] members)
        {
            queue.Members = members;
            queue.Save();
            foreach (Extension ext in members)
                Assert.True(WaitFor(() => QueueStatProcessor.Root.GetQueueStatus(ext)?.ParentQueuesSet.Contains(queue.GetHashCode()) == true));
        }
    }

    /// <summary>
    /// Runs a class's tests in the ordinal order of their names, so that the Stop test runs last.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
            => testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}

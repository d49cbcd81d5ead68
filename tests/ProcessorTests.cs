/*
 * Checks how the processor handles queues, extensions and agent statistics through its public
 * methods and the events it raises. Each test saves its own extensions and queues, with numbers no
 * other test uses, through the fixture helpers. SetMembers saves a membership and waits until the
 * processor lists it, and WaitFor polls for results that arrive on the processor's thread.
 * Snapshots are often held by reference, since the processor updates the same object in place and
 * raises it again.
 */
using System.Linq;
using QStatProcessor;
using TCX.Configuration;
using Xunit;
using static QStatProcessor.Tests.ProcessorFixture;

namespace QStatProcessor.Tests
{
    /// <summary>
    /// One class for all the tests, since they share one processor and the Stop test must run last.
    /// Each test has queue and extension numbers of its own.
    /// </summary>
    public partial class ProcessorTests : IClassFixture<ProcessorFixture>
    {
        readonly ProcessorFixture _fx;
        /// <summary>
        /// The same singleton the fixture initialized, shared by every instance of this class.
        /// </summary>
        readonly QueueStatProcessor _root = QueueStatProcessor.Root;

        public ProcessorTests(ProcessorFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// Checks what Initialize loaded from the fixture: queue 800 by its ID, and agent names
        /// built as number, first name and last name. Ext102 counts as external because of its
        /// EXTERNALAGENT_NUMBER property, with the leading plus dropped. Ext101 has a logged-in
        /// snapshot in queue 800.
        /// </summary>
        [Fact]
        public void Job01_Initialize_LoadsQueuesMembersAndSnapshots()
        {
            int qID = _fx.Queue800.GetHashCode();
            Assert.Equal("800", _root.QueueIDToQueue[qID].Number);

            AgentData local = _root.GetQueueStatus(_fx.Ext101);
            Assert.Equal("101 Agent 101", local.Name);
            Assert.Equal(QueueStatusType.LoggedIn, local.QStatus);
            Assert.True(local.ParentQueuesSet.Contains(qID));
            AgentData external = _root.GetQueueStatus(_fx.Ext102);
            Assert.True(external.IsExternalAgent);
            Assert.Equal("4420", external.ExternalAgentNo);
            Assert.Equal("102 Bo Ng", external.Name);

            // QIdToAgIDToAgSnapshot is keyed first by queue ID, then by agent ID, both being the
            // DNs' hash codes.
            AgentSnashot snapshot = _root.QIdToAgIDToAgSnapshot[qID][_fx.Ext101.GetHashCode()];
            Assert.True(snapshot.IsLoggedIn);
            Assert.Equal("101 Agent 101", snapshot.Name);
        }

        /// <summary>
        /// The membership is registered first, and then T0.Q810.A111 is routed to agent 111's
        /// snapshot in queue 810. LastLogInUtc is read as a tick count, and the two call UIDs are
        /// copied unchanged.
        /// </summary>
        [Fact]
        public void Job04_AgentStatistic_RaisesAgentSnapshotUpdated()
        {
            Extension ext = NewExtension("111");
            Queue queue = NewQueue("810");
            SetMembers(queue, ext);

            Publish("T0.Q810.A111", ("TotalCallsServiced", "3"), ("TotalTalkTime", "120"),
                ("LastLogInUtc", "636000000000000000"), ("QueueCallUID", "qc-4"), ("PollingCallUID", "pc-4"));

            Assert.True(WaitFor(() => _fx.AgentStats.Any(s => s.AgentID == ext.GetHashCode() && s.ServicedCalls == 3)));
            AgentSnashot snapshot = _fx.AgentStats.First(s => s.AgentID == ext.GetHashCode());
            Assert.Equal(queue.GetHashCode(), snapshot.QueueID);
            Assert.Equal(120, snapshot.TotalTalkTime);
            Assert.Equal(636000000000000000, snapshot.LastLogInUtc.Ticks);
            Assert.Equal("qc-4", snapshot.QueueCallID);
            Assert.Equal("pc-4", snapshot.PollingCallID);
            Assert.Contains(_fx.Log.Messages, m => m.StartsWith("Info: Handle agent statistics event: Agent Snapshot[810, 111]"));
        }

        /// <summary>
        /// GetLastAgSnapshot builds a snapshot for a queue member and returns the same object on
        /// the next call. A null agent gets null, and so does an extension in no queue, with an
        /// error logged.
        /// </summary>
        [Fact]
        public void Job06_GetLastAgSnapshot_BuildsMembersSnapshotOnly()
        {
            Extension ext = NewExtension("121");
            Extension stranger = NewExtension("122");
            Queue queue = NewQueue("820");
            SetMembers(queue, ext);

            AgentSnashot snapshot = _root.GetLastAgSnapshot(ext, queue);
            Assert.Equal(ext.GetHashCode(), snapshot.AgentID);
            Assert.Equal(queue.GetHashCode(), snapshot.QueueID);
            Assert.Equal("121 Agent 121", snapshot.Name);
            Assert.Same(snapshot, _root.GetLastAgSnapshot(ext, queue));

            Assert.Null(_root.GetLastAgSnapshot(null, queue));
            Assert.Null(_root.GetLastAgSnapshot(stranger, queue));
            Assert.Contains(_fx.Log.Messages, m => m.StartsWith("Error: The provided agent is not member of any queues. Agent:122"));
        }

        /// <summary>
        /// Both overloads read the call UIDs from the agent's published statistic. One looks up the
        /// agent by number; the other matches the DialedNumber counter, also returns the agent's
        /// ID, and returns false when the number matches no agent.
        /// </summary>
        [Fact]
        public void Job07_GetQueueCallID_ByAgentNumberAndByDialedNumber()
        {
            Extension ext = NewExtension("131");
            Queue queue = NewQueue("830");
            SetMembers(queue, ext);
            Publish("T0.Q830.A131", ("TotalCallsServiced", "1"), ("QueueCallUID", "qc-7"),
                ("PollingCallUID", "pc-7"), ("DialedNumber", "5550107"));
            Assert.True(WaitFor(() => _fx.AgentStats.Any(s => s.AgentID == ext.GetHashCode())));

            string queueCallID = null, agCallID = null;
            Assert.True(_root.GetQueueCallID(queue, ext, "131", ref queueCallID, ref agCallID));
            Assert.Equal(("qc-7", "pc-7"), (queueCallID, agCallID));

            queueCallID = agCallID = null;
            int agentID = 0;
            Assert.False(_root.GetQueueCallID(queue, "5550999", ref queueCallID, ref agCallID, ref agentID));
            Assert.True(_root.GetQueueCallID(queue, "5550107", ref queueCallID, ref agCallID, ref agentID));
            Assert.Equal(("qc-7", "pc-7", ext.GetHashCode()), (queueCallID, agCallID, agentID));
        }

        /// <summary>
        /// The extension starts with no LOGGED_IN_QUEUES. Logging out of 84 writes the list of its
        /// other queue, 840, flips the snapshot and raises it, and leaves the agent logged in to
        /// 840. Logging back in appends 84 at the end, giving 840,84.
        /// </summary>
        [Fact]
        public void Job08_SetQueueStatus_LogsAgentOutOfAndInToOneQueue()
        {
            // Queue numbers are matched whole in LOGGED_IN_QUEUES: 84 is not found in 840.
            var (ext, first, _, snapshot, inSecond) = AgentInTwoQueues("141", "84", "840");
            int agID = ext.GetHashCode(), qID = first.GetHashCode();

            _root.SetQueueStatus(false, agID, qID, "141", "84");
            Assert.False(snapshot.IsLoggedIn);
            Assert.Equal("840", LoggedInQueues(ext));
            Assert.Contains(snapshot, _fx.AgentStats);
            Assert.True(inSecond.IsLoggedIn);

            _root.SetQueueStatus(true, agID, qID, "141", "84");
            Assert.True(snapshot.IsLoggedIn);
            Assert.Equal("840,84", LoggedInQueues(ext));
            _root.SetQueueStatus(false, agID, qID, "141", "84");
            Assert.Equal("840", LoggedInQueues(ext));
        }

        /// <summary>
        /// Saving the extension as globally logged out makes GetQueueStatus report LoggedOut and
        /// removes the LOGGED_IN_QUEUES it had, and its snapshot in 850 starts logged out. An
        /// extension in no queue gets null.
        /// </summary>
        [Fact]
        public void Job09_GetQueueStatus_GloballyLoggedOutAgentDropsItsList()
        {
            Extension ext = NewExtension("151", "850");
            ext.QueueStatus = QueueStatusType.LoggedOut;
            ext.Save();
            Queue queue = NewQueue("850");
            SetMembers(queue, ext);

            AgentData data = _root.GetQueueStatus(ext);
            Assert.Equal(QueueStatusType.LoggedOut, data.QStatus);
            Assert.Null(LoggedInQueues(ext));
            Assert.False(_root.GetLastAgSnapshot(ext, queue).IsLoggedIn);
            Assert.Null(_root.GetQueueStatus(NewExtension("152")));
        }

        /// <summary>
        /// A new queue is reported with isNew true and a renumbering with false, and the
        /// renumbering rewrites 860 to 86 within the list. Deleting a queue strips its number from
        /// the list. Deleting the last listed queue leaves an empty string rather than a missing
        /// property, and the agent, now in no queue, is dropped.
        /// </summary>
        [Fact]
        public void Job10_QueueInsertedRenumberedAndDeleted()
        {
            // Queue numbers are matched whole in LOGGED_IN_QUEUES: 860, and then 86, are not
            // found in 8600.
            Extension ext = NewExtension("161", "860,8600");
            Queue queue = NewQueue("860"), other = NewQueue("8600");
            Assert.True(WaitFor(() => _fx.QueueUpdates.Contains("860 True")));
            SetMembers(queue, ext);
            SetMembers(other, ext);

            queue.Number = "86";
            queue.Save();
            Assert.True(WaitFor(() => _fx.QueueUpdates.Contains("86 False")));
            Assert.Equal("86,8600", LoggedInQueues(ext));

            queue.Delete();
            Assert.True(WaitFor(() => _fx.QueueUpdates.Contains("86 deleted")));
            Assert.False(_root.QueueIDToQueue.ContainsKey(queue.GetHashCode()));
            Assert.Equal("8600", LoggedInQueues(ext));
            other.Delete();
            Assert.True(WaitFor(() => _fx.QueueUpdates.Contains("8600 deleted")));
            Assert.Equal("", LoggedInQueues(ext));
            Assert.True(WaitFor(() => _root.GetQueueStatus(ext) == null));
        }

        /// <summary>
        /// Editing the extension's name updates its existing snapshot in place and raises it again.
        /// Joining and leaving 871 raise membership events with true and false. Deleting the
        /// extension raises a leave for 870 and drops its agent data.
        /// </summary>
        [Fact]
        public void Job11_ExtensionEditedJoinsLeavesAndIsDeleted()
        {
            Extension ext = NewExtension("171");
            Queue queue = NewQueue("870"), other = NewQueue("871");
            SetMembers(queue, ext);
            Assert.True(WaitFor(() => _fx.MembUpdates.Contains("870 171 True")));
            AgentSnashot snapshot = _root.GetLastAgSnapshot(ext, queue);

            ext.FirstName = "Cy";
            ext.Save();
            Assert.True(WaitFor(() => snapshot.Name == "171 Cy 171" && _fx.AgentStats.Contains(snapshot)));

            SetMembers(other, ext);
            Assert.True(WaitFor(() => _fx.MembUpdates.Contains("871 171 True")));
            SetMembers(other);
            Assert.True(WaitFor(() => _fx.MembUpdates.Contains("871 171 False")));

            ext.Delete();
            Assert.True(WaitFor(() => _fx.MembUpdates.Contains("870 171 False")));
            Assert.True(WaitFor(() => _root.GetQueueStatus(ext) == null));
        }

        /// <summary>
        /// Saving QueueStatus as LoggedOut logs the agent out of every member queue and clears
        /// IsloggedInAllQueus. A queue joined while logged out starts logged out, and saving
        /// LoggedIn again logs both earlier snapshots back in.
        /// </summary>
        [Fact]
        public void Job11_GlobalQueueStatus_LogsAgentOutOfAndInToEveryQueue()
        {
            var (ext, _, _, first, second) = AgentInTwoQueues("175", "875", "876");

            ext.QueueStatus = QueueStatusType.LoggedOut;
            ext.Save();
            Assert.True(WaitFor(() => !first.IsLoggedIn && !second.IsLoggedIn));
            Assert.False(first.IsloggedInAllQueus);
            Queue third = NewQueue("877");
            SetMembers(third, ext);
            Assert.False(_root.GetLastAgSnapshot(ext, third).IsLoggedIn);

            ext.QueueStatus = QueueStatusType.LoggedIn;
            ext.Save();
            Assert.True(WaitFor(() => first.IsLoggedIn && second.IsLoggedIn));
        }

        /// <summary>
        /// Edits the copy the phone system has saved now, not the test's object, so that changes
        /// the processor saved, such as its own LOGGED_IN_QUEUES edits, are not overwritten.
        /// Passing null deletes the property.
        /// </summary>
        static void EditLoggedInQueues(Extension ext, string queues)
        {
            Extension saved = Saved(ext);
            if (queues == null)
                saved.DeleteProperty(AgentData.LoggedInQueuesPropName);
            else
                saved.SetProperty(AgentData.LoggedInQueuesPropName, queues, PropertyType.HiddenFromUI, "");
            saved.Save();
        }

        /// <summary>
        /// A new agent, member of two new queues, with the snapshot of each.
        /// </summary>
        (Extension, Queue, Queue, AgentSnashot, AgentSnashot) AgentInTwoQueues(string extNo, string first, string second, string loggedInQueues = null)
        {
            // The queues are saved before the extension, and SetMembers waits for each membership,
            // so both snapshots can be fetched right away.
            Queue a = NewQueue(first), b = NewQueue(second);
            Extension ext = NewExtension(extNo, loggedInQueues);
            SetMembers(a, ext);
            SetMembers(b, ext);
            return (ext, a, b, _root.GetLastAgSnapshot(ext, a), _root.GetLastAgSnapshot(ext, b));
        }

        /// <summary>
        /// An agent in two queues whose LOGGED_IN_QUEUES is edited from both to the first alone.
        /// </summary>
        (Extension, AgentSnashot, AgentSnashot) AgentLoggedInToFirstOfTwo(string first, string second, string extNo)
        {
            // Both queues start listed, so both snapshots begin logged in; after the edit, only
            // the second is expected to log out.
            var (ext, _, _, inA, inB) = AgentInTwoQueues(extNo, first, second, first + "," + second);
            Assert.True(inA.IsLoggedIn && inB.IsLoggedIn);

            EditLoggedInQueues(ext, first);
            Assert.True(WaitFor(() => !inB.IsLoggedIn));
            Assert.True(inA.IsLoggedIn);
            return (ext, inA, inB);
        }

        /// <summary>
        /// Listing the second queue again logs its snapshot back in.
        /// </summary>
        [Fact]
        public void Job11_LoggedInQueuesEditedBack_LogsAgentInAgain()
        {
            var (ext, _, inB) = AgentLoggedInToFirstOfTwo("880", "881", "181");

            EditLoggedInQueues(ext, "880,881");
            Assert.True(WaitFor(() => inB.IsLoggedIn));
        }

        /// <summary>
        /// Deleting LOGGED_IN_QUEUES outright logs the agent out of the first queue too. An
        /// extension created with no list, as in AgentInTwoQueues, starts logged in instead.
        /// </summary>
        [Fact]
        public void Job11_LoggedInQueuesDeleted_LogsAgentOutOfEveryQueue()
        {
            var (ext, inA, _) = AgentLoggedInToFirstOfTwo("885", "886", "186");

            EditLoggedInQueues(ext, null);
            Assert.True(WaitFor(() => !inA.IsLoggedIn));
        }
    }
}

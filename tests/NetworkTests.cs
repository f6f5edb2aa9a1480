/*
 * Builds a fresh master and slave CanOpenDev for each test through a Bus, mostly from the shipped
 * EDS files with objects added by Bus.Eds and Bus.Var. The tests drive the devices by NMT
 * commands, SDO writes or a raw Bus.Node, then check the frames a listening Node collects and the
 * events each device raises. Timing checks count frames over a one second sleep and accept a range
 * around the expected count. Dispose takes every driver of the test off the bus, so the next test
 * starts without them.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using CanOpen;
using Xunit;

namespace CanOpenTester.Tests
{
    /// <summary>
    /// network management, error control, SYNC, EMCY and PDOs between a master and a slave CanOpenDev on the stand-in bus
    /// </summary>
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// EDS DataType codes for UNSIGNED8, UNSIGNED16 and UNSIGNED32, as written into the
        /// sections that Bus.Var builds.
        /// </summary>
        const string UInt8 = "0x0005", UInt16 = "0x0006", UInt32 = "0x0007";
        readonly Bus bus = new Bus();

        public void Dispose()
        {
            bus.Dispose();
        }

        /// <summary>
        /// Writes value to subindex 0 of an object of node 5 over SDO and waits up to two seconds
        /// for the callback. BitConverter gives four bytes, size is passed as the transfer length,
        /// and data type 7 is passed whatever the size. The result is what the callback got,
        /// compared by the tests with the success message.
        /// </summary>
        static object WriteSlave(CanOpenDev master, ushort index, uint value, int size)
        {
            object result = null;
            master.writeNetworkDictWithValueCallback(master, 5, index, 0, (uint)size, 7, BitConverter.GetBytes(value), r => result = r, 0, false);
            Assert.True(Bus.WaitFor(() => result != null));
            return result;
        }

        [Fact]
        public void NmtCommandsDriveTheSlaveAndTheMasterTracksIt()
        {
            // The slave's heartbeat object is 50 ms, so its state goes out on 0x705 every 50 ms.
            var slave = bus.Slave(Bus.Eds("TestSlave.eds", Bus.Var("1017", UInt16, "50")));
            // Keeps the order in which the slave's state callbacks fire; it is read back as an
            // array after each step.
            var calls = new ConcurrentQueue<string>();
            slave.Initialisation_Callback += (s, e) => calls.Enqueue("Initialisation");
            slave.PreOperational_Callback += (s, e) => calls.Enqueue("PreOperational");
            slave.Operational_Callback += (s, e) => calls.Enqueue("Operational");
            slave.Stopped_Callback += (s, e) => calls.Enqueue("Stopped");
            slave.NMT_Slave_Node_Reset_Callback += (s, e) => calls.Enqueue("NodeReset");
            slave.NMT_Slave_Communications_Reset_Callback += (s, e) => calls.Enqueue("CommunicationsReset");

            // Added but not started, so its callbacks are attached before it sends anything.
            var master = bus.Add("TestMaster.eds", 0, false);
            int bootUps = 0;
            NodeState tracked = NodeState.Unknown_state;
            master.PostSlaveBootup_Callback += (s, e) => { if (e.NodeID == 5) Interlocked.Increment(ref bootUps); };
            master.PostSlaveStateChanged_Callback += (s, e) => { if (e.NodeID == 5) tracked = e.newNodeState; };

            // entering pre-operational, the master resets all nodes
            master.StartDevice();
            // The reset brings back one boot-up of node 5 and its pre-operational state; bootUps
            // counts node 5 only.
            Assert.True(Bus.WaitFor(() => bootUps == 1 && tracked == NodeState.Pre_operational));
            Assert.Equal(new[] { "NodeReset", "Initialisation", "PreOperational" }, calls.ToArray());

            // Empties the queue, sends NMT command specifier cs to node 5, then waits until the
            // master tracks the expected state and the slave has raised exactly as many callbacks
            // as expected, before comparing them in order.
            Action<byte, NodeState, string[]> command = (cs, state, expected) =>
            {
                while (calls.TryDequeue(out _)) { }
                master.MasterSendNMTstateChange(master, 5, cs);
                Assert.True(Bus.WaitFor(() => tracked == state && calls.Count == expected.Length), "after " + cs.ToString("X2"));
                Assert.Equal(expected, calls.ToArray());
            };
            // 0x01 start, 0x02 stop and 0x80 enter pre-operational each raise one callback.
            command(0x01, NodeState.Operational, new[] { "Operational" });
            command(0x02, NodeState.Stopped, new[] { "Stopped" });
            command(0x80, NodeState.Pre_operational, new[] { "PreOperational" });
            // 0x81 reset node and 0x82 reset communication each take the slave through
            // initialisation again, adding one boot-up each: 2, then 3.
            command(0x81, NodeState.Pre_operational, new[] { "NodeReset", "Initialisation", "PreOperational" });
            Assert.True(Bus.WaitFor(() => bootUps == 2));
            command(0x82, NodeState.Pre_operational, new[] { "CommunicationsReset", "Initialisation", "PreOperational" });
            Assert.True(Bus.WaitFor(() => bootUps == 3));
        }

        [Fact]
        public void HeartbeatPeriodFollowsItsObjectAndTheConsumerNoticesTheSilence()
        {
            var master = bus.Master();
            // Stopped and started again until it has been started three times before the slave
            // boots; the error count checked at the end must still be 1.
            master.StopDevice();
            master.StartDevice();
            master.StopDevice();
            master.StartDevice(); // started three times
            var slave = bus.Slave();
            var listener = new Bus.Node(bus);
            int errors = 0;
            master.HeartbeatError_Callback += (s, e) => { if (e.NodeID == 5) Interlocked.Increment(ref errors); };

            // Three writes of 0x1017, ending at 100 ms; the object must still hold a single write
            // callback, not one per write.
            foreach (uint period in new uint[] { 300, 200, 100 })
                Assert.Equal("SDO Wrtie: Send data OK", WriteSlave(master, 0x1017, period, 2));
            Assert.Single(slave.ObjectDictionary[0x1017].SubEntry[0].Callbacks);
            // Heartbeats sent before the last write are dropped, so the count covers 100 ms
            // periods only: about 10 in the second, accepted as 7 to 12.
            while (listener.Frames.TryTake(out _)) { }
            Thread.Sleep(1000);
            int heartbeats = listener.Frames.Count(f => f.ID == 0x705);
            Assert.InRange(heartbeats, 7, 12);
            Assert.Equal(0, errors);

            // Period 0 stops the slave's heartbeat; the consumer notices, and 200 ms later the
            // count is still 1, so the error is raised once, not on each missed period.
            Assert.Equal("SDO Wrtie: Send data OK", WriteSlave(master, 0x1017, 0, 2));
            Assert.True(Bus.WaitFor(() => errors > 0));
            Thread.Sleep(200);
            Assert.Equal(1, errors);
        }

        [Fact]
        public void NodeGuardingAsksTheNodesHeardFromAndNoticesTheOneThatStops()
        {
            // Guard time 100 ms with life time factor 3 gives a 300 ms lifetime; the slave's
            // heartbeat is off, so it is watched by guarding.
            var master = bus.Master(Bus.Eds("TestMaster.eds", Bus.Var("100C", UInt16, "100"), Bus.Var("100D", UInt8, "3")));
            var listener = new Bus.Node(bus);
            var slave = bus.Slave(Bus.Eds("TestSlave.eds", Bus.Var("1017", UInt16, "0")));
            var guardErrors = new ConcurrentQueue<byte>();
            master.NodeGuardError_Callback += (s, e) => guardErrors.Enqueue(e.NodeID);

            // the slave answers each request with its state and the toggle bit
            Thread.Sleep(500);
            // Requests are remote frames on 0x705 and answers standard frames on it; the first
            // standard frame is the boot-up. 0x7F is pre-operational, 0xFF the same with toggle
            // bit 0x80 set, alternating on each answer.
            var answers = listener.Frames.Where(f => f.ID == 0x705 && f.MsgType == MsgTypes.MSGTYPE_STANDARD).Skip(1).Take(4); // after the boot-up
            Assert.Equal(new byte[] { 0x7F, 0xFF, 0x7F, 0xFF }, answers.Select(f => f.Data[0]));
            Assert.Empty(guardErrors);
            // No remote request goes to any id but 0x705: node 5 is the only node heard from.
            Assert.DoesNotContain(listener.Frames.ToArray(), f => f.MsgType == MsgTypes.MSGTYPE_RTR && f.ID != 0x705);

            // With the slave off the bus the requests go unanswered; more than one error may be
            // raised, but all name node 5.
            slave.Driver.IsInitialized = false;
            Assert.True(Bus.WaitFor(() => guardErrors.Count > 0));
            Assert.Equal(new byte[] { 5 }, guardErrors.Distinct());
        }

        [Fact]
        public void SyncIsSentEachPeriodAndCarriesTheSynchronousPdo()
        {
            // Transmission type 1: the slave's first TPDO goes out on each SYNC.
            var slave = bus.Slave(Bus.Eds("TestSlave.eds", Bus.Var("1800sub2", UInt8, "1")));
            var master = bus.Add(Bus.Eds("TestMaster.eds", Bus.Var("1006", UInt32, "100000"), Bus.Var("1A00sub0", UInt8, "0")), 0, false); // 100 ms, in microseconds
            // Each booted node gets NMT start, 0x01, since PDOs flow only in operational.
            master.PostSlaveBootup_Callback += (s, e) => master.MasterSendNMTstateChange(master, e.NodeID, 1);
            master.StartDevice();
            var listener = new Bus.Node(bus);
            int syncs = 0;
            master.PostSync_Callback += (s, e) => Interlocked.Increment(ref syncs);

            // Waits for the first SYNC and checks it carries no data.
            Assert.Equal(0, listener.Next(0x080).MsgLen);
            Thread.Sleep(1000);
            var frames = listener.Frames.ToArray();
            // At 100 ms about 10 SYNCs fall in the second; syncs also counts SYNCs from before the
            // sleep, hence 8 to 14.
            Assert.InRange(frames.Count(f => f.ID == 0x080), 7, 12);
            Assert.InRange(syncs, 8, 14);
            Assert.InRange(frames.Count(f => f.ID == 0x185), 6, 12); // the slave's TPDO, on each SYNC
            Assert.All(frames.Where(f => f.ID == 0x205), f => Assert.Equal(0, f.MsgLen)); // the master's TPDO maps nothing
            Assert.Contains(frames, f => f.ID == 0x205);
        }

        [Fact]
        public void SyncAndNodeGuardObjectsWrittenOverSdoTakeEffect()
        {
            // The slave starts as a SYNC consumer on 0x80, producer bit clear, with no cycle
            // period and no guarding.
            var slave = bus.Slave(Bus.Eds("TestSlave.eds", Bus.Var("1005", UInt32, "0x80"), Bus.Var("1006", UInt32, "0"),
                                            Bus.Var("100C", UInt16, "0"), Bus.Var("100D", UInt8, "0")));
            var master = bus.Master(Bus.Eds("TestMaster.eds", Bus.Var("1005", UInt32, "0x80")));
            var listener = new Bus.Node(bus);

            // the slave becomes the SYNC producer, and guards the master that it has heard from
            foreach (uint period in new uint[] { 50000, 100000 }) // in microseconds
                Assert.Equal("SDO Wrtie: Send data OK", WriteSlave(master, 0x1006, period, 4));
            Assert.Single(slave.ObjectDictionary[0x1006].SubEntry[0].Callbacks);
            // 0x40000080 sets bit 30: the slave now produces SYNC on 0x80 with the 100 ms period
            // just written.
            Assert.Equal("SDO Wrtie: Send data OK", WriteSlave(master, 0x1005, 0x40000080, 4));
            // Life time factor 2, then guard time 50 and 100 ms: the slave sends a remote request
            // to 0x700, the master's node 0, every 100 ms.
            Assert.Equal("SDO Wrtie: Send data OK", WriteSlave(master, 0x100D, 2, 1));
            foreach (uint time in new uint[] { 50, 100 })
                Assert.Equal("SDO Wrtie: Send data OK", WriteSlave(master, 0x100C, time, 2));
            Assert.Single(slave.ObjectDictionary[0x100C].SubEntry[0].Callbacks);
            Assert.Single(slave.ObjectDictionary[0x100D].SubEntry[0].Callbacks);
            while (listener.Frames.TryTake(out _)) { }
            Thread.Sleep(1000);
            var frames = listener.Frames.ToArray();
            Assert.InRange(frames.Count(f => f.ID == 0x080), 7, 12);
            Assert.InRange(frames.Count(f => f.ID == 0x700 && f.MsgType == MsgTypes.MSGTYPE_RTR), 7, 12);
        }

        [Fact]
        public void EmergencyFramesReachTheMaster()
        {
            var master = bus.Master();
            var node = new Bus.Node(bus);
            var emergencies = new ConcurrentQueue<CanOpenDev.DevInfoArgs>();
            master.PostEMCY_Callback += (s, e) => emergencies.Enqueue(e);

            // EMCY of node 5 is on 0x80 + 5; the first two bytes give error code 0x8110
            // little-endian and the third error register 0x11.
            node.Send(0x85, 0x10, 0x81, 0x11, 0, 0, 0, 0); // 7 bytes: not an EMCY frame
            node.Send(0x85, 0x10, 0x81, 0x11, 0, 0, 0, 0, 0);
            Assert.True(Bus.WaitFor(() => emergencies.Count > 0));
            // The pause lets any further event arrive before Single checks that only the 8-byte
            // frame was taken.
            Thread.Sleep(100);
            var emergency = emergencies.Single();
            Assert.Equal(5, emergency.NodeID);
            Assert.Equal(0x8110, emergency.errorCode);
            Assert.Equal(0x11, emergency.errorReg);
        }

        [Fact]
        public void RpdoThatStopsArrivingRaisesItsEventOnce()
        {
            var slave = bus.Slave();
            // the master's own RPDO is disabled (the invalid bit of its cob-id set): the slave's TPDO comes after it
            var master = bus.Add(Bus.Eds("TestMaster.eds", Bus.Var("1400sub1", UInt32, "0x80000185"), Bus.Var("1600sub0", UInt8, "0")), 0, false);
            // Copies node 5's TPDO setup from its EDS into the master. A sub-entry's Index packs
            // object and subindex: 0x2001 << 8 | 0 = 0x200100.
            master.LoadSlavePDOToMaster(Path.Combine(Bus.Dir, "TestSlave.eds"), 5, master);
            Assert.Equal(0x200100u, master.ObjectDictionary[0x2001].SubEntry[0].Index); // the copy of the slave's 0x2000
            master.ObjectDictionary[0x1401].SubEntry[5].Value = (ushort)300; // deadline of the slave's TPDO, sent each 100 ms
            master.PostSlaveBootup_Callback += (s, e) => master.MasterSendNMTstateChange(master, e.NodeID, 1);
            int events = 0;
            master.RxPDO_EventTimers_Callback += (s, e) => Interlocked.Increment(ref events);
            master.StartDevice();

            // The TPDO carries the new value into the master's 0x2001; 600 ms with no events shows
            // the 300 ms deadline holds while frames arrive every 100 ms.
            slave.ObjectDictionary[0x2000].SubEntry[0].Value = (ushort)77;
            Assert.True(Bus.WaitFor(() => (ushort)master.ObjectDictionary[0x2001].SubEntry[0].Value == 77));
            Thread.Sleep(600);
            Assert.Equal(0, events);

            // With the slave gone the deadline passes: the event must come within 600 ms and not
            // repeat over the next 700 ms.
            slave.Driver.IsInitialized = false;
            Assert.True(Bus.WaitFor(() => events > 0, 600));
            Thread.Sleep(700);
            Assert.Equal(1, events);
        }
    }
}

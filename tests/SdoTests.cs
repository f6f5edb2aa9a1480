/*
 * Runs expedited, segmented and block SDO transfers from the master's read and write calls to node
 * 5 and back, comparing results with the slave's own object dictionary. Read and Write wait on the
 * callback, whose result is the value read, a success message or an abort message. Other tests
 * take one side off the bus and put a raw Bus.Node in its place, answering or sending hand-made
 * frames, so aborts, timeouts, line reuse and two clients at once are checked frame by frame.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using CanOpen;
using Xunit;

namespace CanOpenTester.Tests
{
    /// <summary>
    /// SDO transfers between the master and the slave of the shipped EDS files, through CanOpenDev's public calls
    /// </summary>
    public class SdoTests : IDisposable
    {
        /// <summary>
        /// SDO data type codes passed to the calls: UNSIGNED16, UNSIGNED32 and VISIBLE_STRING.
        /// </summary>
        const byte UInt16Type = 6, UInt32Type = 7, StringType = 9;
        readonly Bus bus = new Bus();
        readonly CanOpenDev master, slave;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own started master and node
        /// 5 slave.
        /// </summary>
        public SdoTests()
        {
            master = bus.Master();
            slave = bus.Slave();
        }

        public void Dispose()
        {
            bus.Dispose();
        }

        object Read(ushort index, byte dataType, bool blockMode = false)
        {
            object result = null;
            // The call returns 0 when the request is accepted; the answer comes later through the
            // callback, awaited for up to two seconds.
            Assert.Equal(0, master.readNetworkDictWithValueCallback(master, 5, index, 0, dataType, r => result = r, blockMode));
            Assert.True(Bus.WaitFor(() => result != null));
            return result;
        }

        object Write(ushort index, byte dataType, byte[] data, bool blockMode = false)
        {
            object result = null;
            // data.Length is passed as the transfer size, always to subindex 0.
            Assert.Equal(0, master.writeNetworkDictWithValueCallback(master, 5, index, 0, (uint)data.Length, dataType, data, r => result = r, 0, blockMode));
            Assert.True(Bus.WaitFor(() => result != null));
            return result;
        }

        object SlaveValue(ushort index)
        {
            // Reads the slave's dictionary directly, without the bus, to show what a write stored.
            return slave.ObjectDictionary[index].SubEntry[0].Value;
        }

        [Fact]
        public void ExpeditedWriteAndReadOfANumber()
        {
            // Two bytes fit into one expedited frame, which holds up to four.
            Assert.Equal("SDO Wrtie: Send data OK", Write(0x2000, UInt16Type, BitConverter.GetBytes((ushort)4321)));
            Assert.Equal((ushort)4321, SlaveValue(0x2000));
            Assert.Equal((ushort)4321, Read(0x2000, UInt16Type));
            // 0x191, the slave's device type, is 401 in decimal, as the form tests show it.
            Assert.Equal(0x191u, Read(0x1000, UInt32Type));
        }

        [Fact]
        public void SegmentedWriteAndReadOfAString()
        {
            // The 18-character name is longer than the four bytes of an expedited frame, so it
            // travels in segments.
            Assert.Equal("CANopen Test Slave", Read(0x1008, StringType));
            Assert.Equal("SDO Wrtie: Send data OK", Write(0x2002, StringType, Encoding.ASCII.GetBytes("Hello CANopen")));
            Assert.Equal("Hello CANopen", SlaveValue(0x2002));
            Assert.Equal("Hello CANopen", Read(0x2002, StringType));

            // more than a line holds: refused at once, and the line stays free
            Assert.Equal(0xFF, master.writeNetworkDictWithValueCallback(master, 5, 0x2002, 0, 40, StringType, new byte[40], r => { }, 0, false));
            Assert.Equal("Hello CANopen", Read(0x2002, StringType));
        }

        [Fact]
        public void BlockReadAndWriteOfAString()
        {
            Assert.Equal("CANopen Test Slave", Read(0x1008, StringType, true));
            // 22 bytes in block mode both ways; the last read is a plain one of what the block
            // write stored.
            Assert.Equal("SDO Wrtie: Send data OK", Write(0x2002, StringType, Encoding.ASCII.GetBytes("Block transfer of 22 B"), true));
            Assert.Equal("Block transfer of 22 B", SlaveValue(0x2002));
            Assert.Equal("Block transfer of 22 B", Read(0x2002, StringType));
        }

        [Fact]
        public void AbortsFromTheServerReachTheCaller()
        {
            // 06020000: object does not exist; 06010002: write to a read-only object. Read results
            // put the space before the colon and write results after it, so each match follows its
            // own text.
            Assert.Contains("AbortCode :06020000", (string)Read(0x3000, UInt32Type)); // no such object
            Assert.Contains("AbortCode: 06010002", (string)Write(0x1000, UInt32Type, BitConverter.GetBytes(1u)));
            // The refused write left 0x191 in place.
            Assert.Equal(0x191u, SlaveValue(0x1000));
            Assert.Equal(0x191u, Read(0x1000, UInt32Type)); // the aborted lines were closed

            // a server's string longer than a line holds: out of memory, and the server goes on answering
            slave.Driver.IsInitialized = false;
            // A second slave on node 5 with a 40-character default in 0x2002 replaces the first;
            // 05040005 is out of memory.
            bus.Slave(Bus.Eds("TestSlave.eds", Bus.Var("2002", "0x0009", "A string of forty characters, 123456789")));
            Assert.Contains("AbortCode :05040005", (string)Read(0x2002, StringType));
            Assert.Equal(0x191u, Read(0x1000, UInt32Type));
        }

        [Fact]
        public void AReadFromAGoneSlaveTimesOutOnce()
        {
            // The request stays unanswered: the callback must not come within 2.5 s, must come
            // within the next 2 s, and must not come again over 3.5 s more.
            slave.Driver.IsInitialized = false;
            int calls = 0;
            master.readNetworkDictWithValueCallback(master, 5, 0x1000, 0, UInt32Type, r => Interlocked.Increment(ref calls), false);

            Thread.Sleep(2500);
            Assert.Equal(0, calls);
            Assert.True(Bus.WaitFor(() => calls > 0));
            Thread.Sleep(3500);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void AReadThatTheClientAbortsReachesTheCallerAndFreesItsLine()
        {
            slave.Driver.IsInitialized = false; // a raw server takes the slave's place
            var server = new Bus.Node(bus);
            for (int i = 0; i < 5; i++) // more reads than the four lines
            {
                object result = null;
                // A return of 0 needs a free line; after the fourth round that holds only if each
                // abort freed its line.
                Assert.Equal(0, master.readNetworkDictWithValueCallback(master, 5, 0x1008, 0, StringType, r => result = r, false));
                // Takes the request off the queue, so the next Next sees the client's abort.
                server.Next(0x605);
                // 0x41 is an initiate upload response, not expedited, size indicated, for 0x1008
                // sub 0.
                server.Send(0x585, 0x41, 0x08, 0x10, 0x00, 100, 0, 0, 0); // segmented, 100 bytes: more than a line holds
                // 08000000, general error, sent by the client on 0x605.
                AssertAbort(0x08000000, server.Next(0x605).Data);
                Assert.True(Bus.WaitFor(() => result != null));
                // The caller gets a failure message, not data.
                Assert.Contains("Failed", (string)result);
            }
        }

        [Fact]
        public void TransfersToTwoNodesEachReachTheirOwnCaller()
        {
            master.Driver.IsInitialized = false; // a master with a second client, for node 6, takes its place
            // A second SDO client, 0x1281: three entries, requests on 0x606, answers on 0x586,
            // server node 6.
            var twoClients = bus.Master(Bus.Eds("TestMaster.eds", Bus.Var("1281sub0", "0x0005", "3"), Bus.Var("1281sub1", "0x0007", "0x606"),
                                                Bus.Var("1281sub2", "0x0007", "0x586"), Bus.Var("1281sub3", "0x0005", "6")));
            var node6 = new Bus.Node(bus);
            object read6 = null, read5 = null, write6 = null, write5 = null;

            // node 6 answers each request only after the transfer with node 5, started later, has ended
            twoClients.readNetworkDictWithValueCallback(twoClients, 6, 0x1000, 0, UInt32Type, r => read6 = r, false);
            // Takes node 6's request off the queue and leaves it unanswered while node 5's read
            // completes.
            node6.Next(0x606);
            twoClients.readNetworkDictWithValueCallback(twoClients, 5, 0x1008, 0, StringType, r => read5 = r, false);
            Assert.True(Bus.WaitFor(() => read5 != null));
            // 0x43 is an expedited upload response of four bytes for 0x1000 sub 0; 78 56 34 12
            // little-endian is 0x12345678.
            node6.Send(0x586, 0x43, 0x00, 0x10, 0x00, 0x78, 0x56, 0x34, 0x12);
            Assert.True(Bus.WaitFor(() => read6 != null));
            Assert.Equal(0x12345678u, read6);
            Assert.Equal("CANopen Test Slave", read5);

            twoClients.writeNetworkDictWithValueCallback(twoClients, 6, 0x2000, 0, 2, UInt16Type, BitConverter.GetBytes((ushort)1), r => write6 = r, 0, false);
            node6.Next(0x606);
            twoClients.writeNetworkDictWithValueCallback(twoClients, 5, 0x1000, 0, 4, UInt32Type, BitConverter.GetBytes(1u), r => write5 = r, 0, false);
            Assert.True(Bus.WaitFor(() => write5 != null));
            // 0x60 is the initiate download response for 0x2000 sub 0; node 5's write to read-only
            // 0x1000 was aborted before it.
            node6.Send(0x586, 0x60, 0x00, 0x20, 0x00, 0, 0, 0, 0);
            Assert.True(Bus.WaitFor(() => write6 != null));
            Assert.Equal("SDO Wrtie: Send data OK", write6);
            Assert.Contains("AbortCode: 06010002", (string)write5);
        }

        /// <summary>
        /// An abort frame has command byte 0x80 and the 32-bit abort code in bytes 4 to 7, read by
        /// BitConverter.
        /// </summary>
        static void AssertAbort(uint abortCode, byte[] answer)
        {
            Assert.Equal(0x80, answer[0]);
            Assert.Equal(abortCode, BitConverter.ToUInt32(answer, 4));
        }

        [Fact]
        public void ServerAbortsFramesThatBreakTheProtocol()
        {
            master.Driver.IsInitialized = false; // the raw client takes the master's place
            var client = new Bus.Node(bus);
            // Zero-pads a request to 8 bytes, sends it to node 5's server on 0x605 and returns the
            // data of the next answer on 0x585.
            byte[] Ask(params byte[] data)
            {
                client.Send(0x605, data.Concat(new byte[8 - data.Length]).ToArray());
                return client.Next(0x585).Data;
            }

            // a segment, an upload segment request, a block end: no transfer was started
            AssertAbort(0x08000021, Ask(0x00, 1, 2, 3, 4, 5, 6, 7));
            // 0x60 here is an upload segment request and 0xC1 a block download end: 08000021 for
            // the first two, 05040001, command specifier not valid, for the block end.
            AssertAbort(0x08000021, Ask(0x60));
            AssertAbort(0x05040001, Ask(0xC1));

            // segmented download of 10 bytes into 0x2002: the second segment does not alternate the toggle bit
            Assert.Equal(0x60, Ask(0x21, 0x02, 0x20, 0x00, 10)[0]);
            Assert.Equal(0x20, Ask(0x00, (byte)'a', (byte)'b', (byte)'c', (byte)'d', (byte)'e', (byte)'f', (byte)'g')[0]);
            // 0x05 keeps toggle bit 0 and sets the last-segment bit: 05030000, toggle bit not
            // alternated.
            AssertAbort(0x05030000, Ask(0x05, (byte)'h', (byte)'i', (byte)'j'));

            // block download of 10 bytes: its first segment numbered 2
            Assert.Equal(0xA0, Ask(0xC2, 0x02, 0x20, 0x00, 10)[0]);
            AssertAbort(0x05040003, Ask(0x02, (byte)'a'));
            // Neither aborted download changed the stored value.
            Assert.Equal("Label", SlaveValue(0x2002));
        }
    }
}

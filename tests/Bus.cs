using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CanOpen;
using Xunit;

// the stand-in bus is one per process: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CanOpenTester.Tests
{
    /// <summary>
    /// CanOpenDev devices on the stand-in bus for one test; they leave the bus when it is disposed
    /// </summary>
    public class Bus : IDisposable
    {
        /// <summary>
        /// EDS names given to Add and Eds are resolved against the test output directory.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly List<CanDriver> drivers = new List<CanDriver>();

        public CanOpenDev Add(string eds, byte nodeId, bool goToInitState)
        {
            var device = new CanOpenDev(new PCANDriver.PCANDriver());
            Assert.True(device.Init(Path.Combine(Dir, eds), nodeId, goToInitState));
            Leaves(device.Driver);
            return device;
        }

        /// <summary>the master (node 0, started) and the slave (node 5) of the shipped EDS files, or of variants of them</summary>
        public CanOpenDev Master(string eds = "TestMaster.eds")
        {
            // The master is not sent to its init state; StartDevice puts it on the network after.
            var master = Add(eds, 0, false);
            master.StartDevice();
            return master;
        }

        public CanOpenDev Slave(string eds = "TestSlave.eds")
        {
            return Add(eds, 5, true);
        }

        /// <summary>a driver that leaves the bus at the end of the test</summary>
        public void Leaves(CanDriver driver)
        {
            drivers.Add(driver);
        }

        public void Dispose()
        {
            foreach (var driver in drivers)
                driver.IsInitialized = false;
        }

        /// <summary>
        /// a shipped EDS file with objects added or replaced: each section appended after it takes the place of the one before
        /// </summary>
        public static string Eds(string shipped, params string[] objects)
        {
            // A fresh name per call, so a variant never overwrites the shipped file or another
            // variant.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eds");
            string text = File.ReadAllText(Path.Combine(Dir, shipped));
            foreach (var o in objects)
                text += o;
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>a read-write variable section, e.g. Var("1017", "0x0006", "100") or Var("1800sub2", "0x0005", "1"), listed as an optional object</summary>
        public static string Var(string section, string dataType, string value)
        {
            // The first four characters are the index: Var("1800sub2", ...) lists "1=0x1800" and
            // writes section [1800sub2].
            return "\n[OptionalObjects]\n1=0x" + section.Substring(0, 4) + "\n\n[" + section + "]\nParameterName=Test " + section +
                   "\nObjectType=0x7\nDataType=" + dataType + "\nAccessType=rw\nDefaultValue=" + value + "\n";
        }

        /// <summary>
        /// a node of the test's own on the bus: it keeps every frame that it receives, and sends the frames that it is given
        /// </summary>
        public class Node
        {
            readonly PCANDriver.PCANDriver driver = new PCANDriver.PCANDriver();
            public readonly BlockingCollection<CanMsg> Frames = new BlockingCollection<CanMsg>();

            public Node(Bus bus)
            {
                driver.CanDataReceived += (s, e) => Frames.Add(e.msg);
                driver.Init();
                bus.Leaves(driver);
            }

            public void Send(uint id, params byte[] data)
            {
                var msg = new CanMsg { ID = id, MsgLen = (byte)data.Length };
                // The bytes are copied into the frame's own Data array, so they must fit in it;
                // MsgType is left at its default.
                data.CopyTo(msg.Data, 0);
                Assert.True(driver.SendMsg(msg));
            }

            /// <summary>the next frame received with this cob-id</summary>
            public CanMsg Next(uint id, int milliseconds = 1000)
            {
                CanMsg msg;
                // Frames with other ids taken on the way are dropped, and the timeout applies to
                // each wait, so steady traffic can stretch the total.
                while (Frames.TryTake(out msg, milliseconds))
                    if (msg.ID == id)
                        return msg;
                throw new TimeoutException("no frame " + id.ToString("X3"));
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 2000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is tried at once, then every 10 ms; false only after more than the
            // given time has passed.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }
}

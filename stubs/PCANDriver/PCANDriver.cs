// Stand-in for the PEAK PCAN adapter's driver and the CAN bus behind it, which this machine lacks:
// an in-process virtual CAN bus. Every PCANDriver that joins it (Init) is a node of the one bus of
// this process; a driver whose IsInitialized is false is off the bus.
// The setting PCAN_STANDIN_SLAVE=<EDS file>:<node id> (for example TestSlave.eds:5) puts one slave node
// on the bus when the first driver joins: a CanOpenDev with a driver of its own, run from that EDS file,
// so that the project's own code answers as the slave device. It leaves with the last other driver.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using CanOpen;

namespace PCANDriver
{
    public class PCANDriver : CanDriver
    {
        static readonly List<PCANDriver> bus = new List<PCANDriver>();
        static CanOpenDev standInSlave;

        readonly BlockingCollection<CanMsg> received = new BlockingCollection<CanMsg>();
        Thread receiveThread;

        public event EventHandler<CanMsgEventArgs> CanDataReceived;

        public bool IsInitialized
        {
            get { lock (bus) return bus.Contains(this); }
            set
            {
                lock (bus)
                {
                    bus.Remove(this);
                    if (value)
                        bus.Add(this);
                    else if (standInSlave != null && bus.Count == 1 && bus[0] == standInSlave.Driver)
                    {
                        bus.Clear();
                        standInSlave = null;
                    }
                }
            }
        }

        public bool Init()
        {
            lock (bus)
            {
                if (receiveThread == null)
                {
                    receiveThread = new Thread(Receive) { IsBackground = true, Name = "PCAN receive" };
                    receiveThread.Start();
                }
                IsInitialized = true;

                string setting = Environment.GetEnvironmentVariable("PCAN_STANDIN_SLAVE");
                if (standInSlave == null && !string.IsNullOrEmpty(setting))
                {
                    int colon = setting.LastIndexOf(':');
                    standInSlave = new CanOpenDev(new PCANDriver());
                    standInSlave.Init(setting.Substring(0, colon), Convert.ToByte(setting.Substring(colon + 1)), true);
                }
            }
            return true;
        }

        public bool Init(string channel, string baudRate)
        {
            return Init();
        }

        public bool SendMsg(CanMsg MsgToSend)
        {
            // a standard frame carries an 11-bit identifier
            if ((MsgToSend.MsgType & MsgTypes.MSGTYPE_EXTENDED) == 0 && MsgToSend.ID > 0x7FF)
                return false;
            lock (bus)
            {
                if (!bus.Contains(this))
                    return false;
                foreach (PCANDriver node in bus)
                    if (node != this)
                        node.received.Add(new CanMsg { ID = MsgToSend.ID, MsgType = MsgToSend.MsgType, MsgLen = MsgToSend.MsgLen, Data = (byte[])MsgToSend.Data.Clone() });
            }
            return true;
        }

        void Receive()
        {
            foreach (CanMsg msg in received.GetConsumingEnumerable())
            {
                EventHandler<CanMsgEventArgs> handler = CanDataReceived;
                if (handler != null)
                    handler(this, new CanMsgEventArgs { msg = msg });
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Timers;
using System.Diagnostics;

namespace CanOpen
{
    public partial class CanOpenDev
    {
        #region Structs/Enums
        public enum AbortCodes : int
        {
            // SDO Abort Codes.
            OD_SUCCESSFUL = 0x00000000, // All objects and parameters within the object dictionary are set according to the modified values.
            OD_READ_NOT_ALLOWED = 0x06010001, //Attempt to read a write only object
            OD_WRITE_NOT_ALLOWED = 0x06010002, // Attempt to write a read only object
            OD_NO_SUCH_OBJECT = 0x06020000, // Requested object is not present on slave
            OD_NOT_MAPPABLE = 0x06040041, //The object cannot be mapped to the PDO. 
            OD_LENGTH_DATA_INVALID = 0x06070010, // Length invalid for data type corresponding to the index
            OD_NO_SUCH_SUBINDEX = 0x06090011, // Requested subindex is not present on slave
            OD_VALUE_RANGE_EXCEEDED = 0x06090030, // The value range is supposed to match the data type, but for write the value is out of range
            OD_VALUE_TOO_LOW = 0x06090031, // Value written is too low
            OD_VALUE_TOO_HIGH = 0x06090032, // Value written is too high
            SDOABT_TOGGLE_NOT_ALTERNED = 0x05030000, //Toggle bit not alternated
            SDOABT_TIMED_OUT = 0x05040000,//SDO protocol timed out
            SDOABT_OUT_OF_MEMORY = 0x05040005,//Out of memory
            SDOABT_GENERAL_ERROR = 0x08000000, // General error
            SDOABT_LOCAL_CTRL_ERROR = 0x08000021, // Data cannot be transferred or stored
        }

        /// <summary>
        /// Flags combine, so 3 means readable and writable, and 7 also marks the entry to be saved.
        /// </summary>
        [Flags]
        public enum ODAttribute : int
        {
            //bitfield
            WritePermission = 1, //1 = writable, else readonly
            ReadPermission = 2,  //1 = readable, else WriteOnly
            SaveInConfig = 4,    //1 = saved in SdoFile
        }

        public enum ODType : int
        {
            //Data type encoding: (CiA301 v4.2.0 Table 44)
            boolean = 0x0001, // false (logical zero) or true (logical one)
            int8 = 0x0002,    // 8-bit long signed integer no specific coding
            int16 = 0x0003,   // 16-bit long signed integer no specific coding
            int32 = 0x0004,   // 32-bit long signed integer no specific coding
            uint8 = 0x0005,   // 8-bit long unsigned integer no specific coding
            uint16 = 0x0006,  // 16-bit  long unsigned integer no specific coding 
            uint32 = 0x0007,  // 32-bit long unsigned integer no specific coding
            real32 = 0x0008,  // 32-bit floating point value; coding according to IEEE 754
            visible_string = 0x0009,  // An ordered character string coded as specified in ISO 646 (see clause D.2)
            octet_string = 0x000a,   // An ordered character string coded in a single octet (byte) coded as specified in ISO 646 (see clause D.2)
            unicode_string = 0x000b,  // An ordered character string coded in 2 octets (bytes); a Unicode code points coded in BMP of ISO 10646-1 (see D.3)
            time_of_day = 0x000c,  // Data type date defined in ISO 8601
            time_difference = 0x000d,  // Two octets from the old days data type and 4 byte milliseconds after midnight
            domain = 0x000f,      // A data type defined in D.1; no fixed length; max. OD object length 16MB
            int24 = 0x0010,   // 24-bit long signed integer no specific coding
            real64 = 0x0011,  // 64-bit floating point value coded according to IEEE 754
            int40 = 0x0012,   // 40-bit long signed integer no specific coding
            int48 = 0x0013,   // 48-bit long signed integer no specific coding
            int56 = 0x0014,   // 56-bit long signed integer no specific coding
            int64 = 0x0015,   // 64-bit long signed integer no specific coding
            uint24 = 0x0016,  // 24-bit long unsigned integer no specific coding
            uint40 = 0x0018,  // 40-bit long unsigned integer no specific coding 
            uint48 = 0x0019,  // 48-bit long unsigned integer no specific coding 
            uint56 = 0x001a,  // 56-bit long unsigned integer no specific coding 
            uint64 = 0x001b,  // 64-bit long unsigned integer no specific coding 
            pdo_communication_parameter = 0x0020, // PDO communications parameter record data type
            pdo_mapping = 0x0021,   // PDO mapping parameter record data type.
            sdo_parameter = 0x0022, // SDO parameter record data type
            identity = 0x0023,  // Identity record: Vendor ID, Product Code, Revision Number, serial Number
        }

        //SDO Internals:
        struct QuickIndex
        {
            public ushort SDO_SVR;
            public ushort SDO_CLT;
            public ushort PDO_RCV;
            public ushort PDO_RCV_MAP;
            public ushort PDO_TRS;
            public ushort PDO_TRS_MAP;
        };

        public enum RXStep : int
        {
            RXSTEP_INIT = 0,
            RXSTEP_STARTED = 1,
            RXSTEP_END = 2,
        };

        /// <summary>
        /// Values of 128 and above are failure results; values 2 to 5 mark a transfer still
        /// running.
        /// </summary>
        public enum SDOStatus : int
        {
            SDO_RESET = 0,
            SDO_FINISHED = 1,
            SDO_ABORTED_RCV = 128,
            SDO_ABORTED_INTERNAL = 133,
            SDO_DOWNLOAD_IN_PROGRESS = 2,
            SDO_UPLOAD_IN_PROGRESS = 3,
            SDO_BLOCK_DOWNLOAD_IN_PROGRESS = 4,
            SDO_BLOCK_UPLOAD_IN_PROGRESS = 5,

            SDO_PROVIDED_BUFFER_TOO_SMALL = 138,
        };

        enum TransmissionType : int
        {
            TRANS_SYNC_ACYCLIC = 0x00,
            TRANS_SYNC_MIN = 0x01,
            TRANS_SYNC_MAX = 0xF0,
            TRANS_RTR_SYNC = 0xFC,
            TRANS_RTR = 0xFD,
            TRANS_EVENT_SPECIFIC = 0xFE,
            TRANS_EVENT_PROFILE = 0xFF,
            NOT_SPECIFIED = 0x100, //Must be greater than 0xFF
        };

        /// <summary>
        /// The meaning of each step is given only by the code that switches on it.
        /// </summary>
        enum StateMachine : int
        {
            state1 = 1,
            state2 = 2,
            state3 = 3,
            state4 = 4,
            state5 = 5,
            state6 = 6,
            state7 = 7,
            state8 = 8,
            state9 = 9,
            state10 = 10,
            state11 = 11
        };

        /// <summary>
        /// The handlers in this file fill only dev, NodeID and, for state changes, newNodeState.
        /// NodeBootedUp leaves newNodeState at its default.
        /// </summary>
        public class DevInfoArgs : EventArgs
        {
            public CanOpenDev dev;
            public byte NodeID ;
            public  NodeState newNodeState;
            public ushort errorCode;
            public byte errorReg;
        }

        /// <summary>
        /// Holds the state of one SDO transfer. data is fixed at SDO_MAX_LENGTH_TRANSFER bytes, and
        /// tmpData holds one 8-byte frame payload.
        /// </summary>
        public class TransferSDO
        {
            public byte CliServNbr;
            public byte whoami;
            public SDOStatus state;
            public byte toggle;
            public AbortCodes abortCode;
            public ushort index;
            public byte subIndex;
            public uint count;
            public uint offset;
            public byte peerCRCsupport; //pseudo boolean, used in block transfer 
            public byte blksize;
            public byte ackseq;
            public uint objsize;
            public uint lastblockoffset;
            public byte seqno;
            public byte endfield;
            public RXStep rxstep;
            public byte dataType;
            public byte[] data = new byte[SDO_MAX_LENGTH_TRANSFER];
            public byte[] tmpData = new byte[8];
            public Timer timer;
            public System.Action<CanOpenDev, byte> Callback ;
        }


        public class ODSubEntry
        {
            //0x06 SUB_OBJECT 
            public byte ObjectType;
            public uint Index;
            public string Name;
            public ODType Type;

            /// <summary>
            /// Strings, domain, time and record types report 8 rather than their real length. Any
            /// type not listed reports 1.
            /// </summary>
            public byte SizeInBytes
            {
                get
                {
                    switch (Type)
                    {
                        case ODType.boolean:
                        case ODType.int8:
                        case ODType.uint8:
                            return 1;
                        case ODType.int16:
                        case ODType.uint16:
                            return 2;
                        case ODType.int24:
                        case ODType.uint24:
                            return 3;
                        case ODType.int32:
                        case ODType.uint32:
                        case ODType.real32:
                            return 4;
                        case ODType.int40:
                        case ODType.uint40:
                            return 5;
                        case ODType.int48:
                        case ODType.uint48:
                            return 6;
                        case ODType.int56:
                        case ODType.uint56:
                            return 7;
                        case ODType.real64:
                        case ODType.int64:
                        case ODType.uint64:
                            return 8;
                        case ODType.visible_string:
                        case ODType.octet_string:
                        case ODType.unicode_string:
                        case ODType.time_of_day:
                        case ODType.time_difference:
                        case ODType.domain:
                        case ODType.pdo_communication_parameter:
                        case ODType.pdo_mapping:
                        case ODType.sdo_parameter:
                        case ODType.identity:
                            return 8;
                        default:
                            return 1;
                    }
                }
            }
            public ODAttribute Attribute;
            public object Value;
            public List<Func<CanOpenDev, ushort, byte, uint>> Callbacks = new List<Func<CanOpenDev, ushort, byte, uint>>();
        }

        /// <summary>
        /// An entry carries its own fields plus its list of sub-entries.
        /// </summary>
        public class ODEntry : ODSubEntry
        {
            public List<ODSubEntry> SubEntry = new List<ODSubEntry>();
        }

        class PDOStatus
        {
            public byte transmit_type_parameter = unchecked((byte)TransmissionType.NOT_SPECIFIED);
            public Timer event_timer = null;
            public Timer inhibit_timer = null;
            /// <summary>
            /// The 8-byte Data array lets bytes be written by index without allocating first.
            /// </summary>
            public CanMsg last_message = new CanMsg() { ID = 0, MsgLen = 0, MsgType = MsgTypes.MSGTYPE_STANDARD, Data = new byte[8] };
        }
        #endregion

        private void proceedNODE_GUARD(CanOpenDev device, CanMsg canMsg)
        {

            // The node ID is the low 7 bits of the COB-ID, so it ranges 0 to 127. It indexes
            // NMTTable and nodeGuardStatus directly, so both need at least 128 entries.
            byte nodeId = (byte)(canMsg.ID & 0x07F);
            // An RTR frame is a guarding request; any other frame on this COB-ID is a state report
            // from a remote node.
            if (canMsg.MsgType == MsgTypes.MSGTYPE_RTR)
            {
                //is a request
                if (nodeId == device.NodeID)
                {
                    //send    
                    var Buff = new CanMsg();
                    // The reply goes out on the error-control COB-ID of this node, which is the
                    // base command plus its own node ID.
                    ushort boxId = (ushort)(device.NodeID + (ushort)CS_Commands.CS_PRODUCER_NMT_ERROR_CONTROL);
                    Buff.ID = boxId;
                    Buff.MsgLen = 1;
                    Buff.MsgType = MsgTypes.MSGTYPE_STANDARD;
                    Buff.Data[0] = (byte)device.State;

                    //toggle bit
                    if (device.toggle == true)
                    {
                        Buff.Data[0] = (byte)(Buff.Data[0] | 0x80);
                        device.toggle = false;
                    }
                    else
                        device.toggle = true;

                    Debug.WriteLine("Sending NMT Nodeguard to master, state: {0:X}", device.State);
                    device.driver.SendMsg(Buff);
                }
            }
            else
            {
                // Bit 7 carries the toggle, so it is masked off before the byte is read as a
                // NodeState.
                byte boardState = (byte)((canMsg.Data[0]) & 0x7F); // address high bit probbably toggle-bit
                Debug.WriteLine("Received NMT nodeId : {0:X}", nodeId);
                // Reloads this node's guard counter to the full life time factor on every report
                // received.
                device.nodeGuardStatus[nodeId] = device.LifeTimeFactor;
                // The event is raised before the table is updated, so a handler reading NMTTable
                // still sees the previous state. It fires only when the state differs.
                if (device.NMTTable[nodeId] != (NodeState)boardState)
                {
                    if(NodeStateChanged != null)
                        NodeStateChanged(device, new DevInfoArgs() { NodeID = nodeId, dev = device, newNodeState = (NodeState)boardState });
                    device.NMTTable[nodeId] = (NodeState)boardState;
                }
                // This runs on every Initialisation report, not only on a change, so NodeBootedUp
                // can fire again for repeated boot-up messages.
                if (device.NMTTable[nodeId] == NodeState.Initialisation)
                {
                    //Remote device is booting
                    Debug.WriteLine("The NMT is a bootup from node : {0:X}", nodeId);
                    if (NodeBootedUp != null)
                    {
                        NodeBootedUp(device,new DevInfoArgs() { NodeID = nodeId, dev = device });
                    }
                }

                //Slave is alive, Start ConsumerHeartbeat timer
                if (device.NMTTable[nodeId] != NodeState.Unknown_state)
                {
                    for (byte a = 0; a < device.ConsumerHeartbeatCount; a++)
                    {
                        // Each entry packs the producer node ID in bits 16-23 and the interval in
                        // bits 0-15. For example, 0x000501F4 watches node 5 with an interval of
                        // 500.
                        byte toReceiveID = (byte)((device.ConsumerHeartbeatEntries[a] & 0xFF0000) >> 16);

                        if (nodeId == toReceiveID)
                        {
                            // System.Timers.Timer reads this as milliseconds.
                            uint tmpInterval = (device.ConsumerHeartbeatEntries[a] & 0xFFFF);
                            // The timer is created and its handler attached only once per entry,
                            // so repeated reports never stack handlers.
                            if (device.ConsumerHeartbeatTimers[a] == null)
                            {
                                device.ConsumerHeartbeatTimers[a] = new Timer();
                                device.ConsumerHeartbeatTimers[a].Elapsed += ConsumerHeartbeatTimer_Elapsed;
                            }
                            // Stopping before changing Interval and starting again restarts the
                            // countdown. A timer that elapses therefore means no report arrived
                            // within one interval.
                            device.ConsumerHeartbeatTimers[a].Stop();
                            device.ConsumerHeartbeatTimers[a].Interval = tmpInterval;
                            device.ConsumerHeartbeatTimers[a].AutoReset = false; //means single shot
                            device.ConsumerHeartbeatTimers[a].Start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns Unknown_state for a node ID beyond the table instead of throwing.
        /// </summary>
        private NodeState getNodeState(CanOpenDev device, byte nodeId)
        {
            NodeState tmpState = NodeState.Unknown_state;
            if (device.NMTTable.Length > nodeId)
                tmpState = device.NMTTable[nodeId];

            return tmpState;
        }
    }
}

/*
 * Holds the state of one CANopen node and the setup that fills it: constants for NMT, SDO and
 * frame function codes, the object dictionary, and heartbeat, guard, SYNC and emergency settings.
 * Init starts the driver and parses an EDS file into ObjectDictionary through LoadDictionary,
 * ProcessSection and AddODEntry. It then subscribes to received frames and reloads timers, SDO
 * slots and communication parameters from dictionary entries such as 0x1016, 0x1017, 0x100C,
 * 0x1005 and 0x1014. Received frames go to canDispatch, and proceedEMCY turns emergency frames
 * into EmergencyHandler events. LoadSlavePDOToMaster runs the same parser on a second device and
 * copies a slave's transmit PDOs into a master as receive PDOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Timers;
using System.Runtime;
using System.Threading;

namespace CanOpen
{
    public partial class CanOpenDev
    {
        // ===================================================================
        // NMT & GUARD Definitions
        // ===================================================================
        private const byte NMT_Start_Node = 0x01;
        private const byte NMT_Stop_Node = 0x02;
        private const byte NMT_Enter_PreOperational = 0x80;
        private const byte NMT_Reset_Node = 0x81;
        private const byte NMT_Reset_Communication = 0x82;

        /// <summary>
        /// Sizes NMTTable and nodeGuardStatus so that each can be indexed directly by a 7-bit node
        /// ID, 0 to 127.
        /// </summary>
        private const int NMT_MAX_NODE_ID = 128; // +1 because of nodeId 0 == master

        /// <summary>
        /// Command specifiers of an NMT frame, backed by the constants above so that a command byte
        /// and the enum share one set of values.
        /// </summary>
        enum CsNmt : byte
        {
            CS_START = NMT_Start_Node,
            CS_STOP = NMT_Stop_Node,
            CS_ENTER_PRE_OPERATIONAL = NMT_Enter_PreOperational,
            CS_RESET_NODE = NMT_Reset_Node,
            CS_RESET_COMMUNICATION = NMT_Reset_Communication
        }

        /// <summary>
        /// A node's boot-up and heartbeat frames use this base plus its node ID, so node 5 sends on
        /// 0x705.
        /// </summary>
        enum CS_Commands : ushort
        {
            CS_PRODUCER_NMT_ERROR_CONTROL = 0x700 // boot-up and heartbeat cob-id base
        }

        // first index of each communication area in the object dictionary
        enum Indexes : ushort
        {
            /// <summary>
            /// Each base starts a range of indexes; receive PDO communication parameters run upward
            /// from 0x1400, and their mappings run upward from 0x1600.
            /// </summary>
            SDO_SVR = 0x1200,
            SDO_CLT = 0x1280,
            PDO_RCV = 0x1400,
            PDO_RCV_MAP = 0x1600,
            PDO_TRS = 0x1800,
            PDO_TRS_MAP = 0x1A00
        }

        // ===================================================================
        // SDO Definitions
        // ===================================================================
        private const int SDO_MAX_SIMULTANEOUS_TRANSFERS = 4;
        private const int SDO_MAX_LENGTH_TRANSFER = 32;
        private const int SDO_TIMEOUT_MS = 3000;
        /// <summary>
        /// Role codes with the distinct values 1, 2 and 3, so a role can be compared as a plain
        /// int.
        /// </summary>
        private const int SDO_SERVER = 0x01;
        private const int SDO_CLIENT = 0x02;
        private const int SDO_UNKNOWN = 0x03;

        // ===================================================================
        // SDO BLOCK Transfer Definitions
        // ===================================================================
        private const int SDO_BLOCK_SIZE = 16; // how many block per time

        // ===================================================================
        // CanInterface
        // ===================================================================
        private const byte NMT = 0x00;
        /// <summary>
        /// These values follow the 4-bit CANopen function code held in the top bits of an 11-bit
        /// identifier, which shifting the COB-ID right by 7 yields: 0x185 &gt;&gt; 7 = 0x03 is
        /// PDO1tx, and 0x605 &gt;&gt; 7 = 0x0C is SDOrx. No 0x0D code is defined here.
        /// </summary>
        private const byte SYNC = 0x01;
        private const byte TIME_STAMP = 0x02;
        private const byte PDO1tx = 0x03;
        private const byte PDO1rx = 0x04;
        private const byte PDO2tx = 0x05;
        private const byte PDO2rx = 0x06;
        private const byte PDO3tx = 0x07;
        private const byte PDO3rx = 0x08;
        private const byte PDO4tx = 0x09;
        private const byte PDO4rx = 0x0A;
        private const byte SDOtx = 0x0B;
        private const byte SDOrx = 0x0C;
        private const byte NODE_GUARD = 0x0E;
        private const byte LSS = 0x0F;

        // ===================== SDO Block Client/Server Command Specifier
        // reset bit 0 beacuse unused
        private const byte SDO_BCS_INITIATE_UPLOAD_REQUEST = 0x00;
        private const byte SDO_BCS_END_UPLOAD_REQUEST = 0x01;
        private const byte SDO_BCS_UPLOAD_RESPONSE = 0x02;
        private const byte SDO_BCS_START_UPLOAD = 0x03;

        // ===================== SDO Block Server/Client Command Specifier
        // reset bit 0 beacuse unused
        private const byte SDO_BSS_INITIATE_UPLOAD_RESPONSE = 0x00;
        private const byte SDO_BSS_END_UPLOAD_RESPONSE = 0x01;

        // down -------------
        private const byte SDO_BCS_INITIATE_DOWNLOAD_REQUEST = 0x00;
        /// <summary>
        /// Download codes reuse the same small values as the upload codes, so which table applies
        /// depends on the transfer direction, not on the byte alone.
        /// </summary>
        private const byte SDO_BCS_END_DOWNLOAD_REQUEST = 0x01;

        // reset bit 0 beacuse unused
        private const byte SDO_BSS_INITIATE_DOWNLOAD_RESPONSE = 0x00;
        private const byte SDO_BSS_END_DOWNLOAD_RESPONSE = 0x01;
        private const byte SDO_BSS_DOWNLOAD_RESPONSE = 0x02;

        // Pdo
        private const byte PDO_INHIBITED = 0x01;
        /// <summary>
        /// PDO_INHIBITED and PDO_RTR_SYNC_READY both equal 0x01, so each can only be told apart by
        /// the field it is tested against.
        /// </summary>
        private const byte PDO_RTR_SYNC_READY = 0x01;


        // ===================================================================
        // Events
        // ===================================================================
        private EventHandler<DevInfoArgs> NodeResetHandler;
        /// <summary>
        /// Private handlers raised by this class; each is null until something is attached, so a
        /// raise has to check for null first, as proceedEMCY does.
        /// </summary>
        private EventHandler<DevInfoArgs> CommunicationsResetHandler;
        private EventHandler<DevInfoArgs> ConsumerHeartbeatFailed;
        private EventHandler<DevInfoArgs> NodeStateChanged;
        private EventHandler<DevInfoArgs> NodeBootedUp;
        private EventHandler<DevInfoArgs> RxPDOEventTimerHandler;
        private EventHandler<DevInfoArgs> EmergencyHandler;
        private EventHandler<DevInfoArgs> InitialisationEntered;
        private EventHandler<DevInfoArgs> PreOperationalEntered;
        private EventHandler<DevInfoArgs> OperationalEntered;
        private EventHandler<DevInfoArgs> StoppedEntered;
        private EventHandler<DevInfoArgs> PostSyncHandler;
        private EventHandler<DevInfoArgs> PostTPDOHandler;
        private EventHandler<DevInfoArgs> NodeGuardFailed;
        private EventHandler<DevInfoArgs> ConfigSaveRequested;



        /// <summary>
        /// error_Number is the error count, and error_history_size is how many errorList slots
        /// OnNumberOfErrorsUpdate clears; errorList starts empty.
        /// </summary>
        private byte error_Number = 0;
        private byte error_history_size = 0;
        private List<uint> errorList = new List<uint>();
        
        /// <summary>
        /// Hooks OnNumberOfErrorsUpdate onto subindex 0 of 0x1003 and resets the error count to
        /// zero. The Contains check stops a repeated call from registering the same delegate twice,
        /// because delegates with the same target and method compare equal. When 0x1003 or its
        /// subindex 0 is absent, only the count is reset.
        /// </summary>
        private void emergencyInit(CanOpenDev device)
        {
            // add callback at index 0x1003 , subindex 0x00 for number of errors
            if (device.ObjectDictionary.ContainsKey(0x1003))
            {
                List<ODSubEntry> subEntries = device.ObjectDictionary[0x1003].SubEntry; 
                if (subEntries.Count >= 1 && !subEntries[0].Callbacks.Contains(OnNumberOfErrorsUpdate))
                {
                    subEntries[0].Callbacks.Add(OnNumberOfErrorsUpdate);
                }
            }
            device.error_Number = 0;

        }

        private void emergencyStop(CanOpenDev device)
        {
            
        }

        /// <summary>
        /// Callback registered on 0x1003 sub 0, with the signature shared by SetCallback. When the
        /// error count is zero it zeroes the first error_history_size entries of errorList;
        /// otherwise it leaves them. It returns 0 in both cases.
        /// </summary>
        private UInt32 OnNumberOfErrorsUpdate(CanOpenDev device, UInt16 index, Byte subindex)
        {
            if (device.error_Number == 0)
            {
                for (byte i = 0; i < device.error_history_size; i++)
                {
                    device.errorList[i] = 0;
                }
            }
            return 0;
        }
        private void proceedEMCY(CanOpenDev device, CanMsg canMsg)
        {
            // Emergency tramission. CobId = EMCY + nodeID (emergency reception)
            Debug.WriteLine("EMCY received. Proceed.");
            
            // Only 8-byte frames are decoded; a frame of any other length is logged with its
            // identifier and dropped without raising an event.
            if (8 == canMsg.MsgLen) // length of message
            {
                // The low seven bits of the identifier are the sender's node ID, so COB-ID 0x085
                // gives 0x085 & 0x7F = 5.
                Byte nodeId = (Byte)(canMsg.ID & 0x7F);
                // The error code is little-endian in bytes 0 and 1, so Data[0] = 0x10 and Data[1]
                // = 0x81 give 0x8110. Byte 2 is the error register, and bytes 3 to 7 are not read.
                UInt16 errorCode = (UInt16)(canMsg.Data[0] << 0 | canMsg.Data[1] << 8);
                Byte errorReg = canMsg.Data[2];

                // The event carries the sending node ID, the error code and the error register,
                // with device passed both as sender and as dev.
                if (EmergencyHandler != null) {
                    EmergencyHandler(device, new DevInfoArgs() { 
                        dev = device, 
                        NodeID = nodeId, 
                        errorReg = errorReg,
                        errorCode = errorCode
                    });
                }
            }
            else
            {
                Debug.WriteLine("Error size EMCY. CobId  : {0:X}", canMsg.ID);
            }
        }

        // ===================================================================
        // Device Info
        // ===================================================================
        public string VendorName { get { return pVendorName; } }
        public UInt32 VendorID { get { return pVendorID; } }
        public string ProductName { get { return pProductName; } }
        public UInt32 ProductCode { get { return pProductCode; } }
        public UInt32 RevisionNumber { get { return pRevisionNumber; } }
        /// <summary>
        /// NodeID can be set from outside, but Init overwrites it with its nodeID argument;
        /// ProcessSection adds it to $NODEID default values.
        /// </summary>
        public Byte NodeID { get { return pNodeID; } set { pNodeID = value; } }
        /// <summary>
        /// Driver can be replaced after construction. The parameterless constructor leaves it null,
        /// and Init returns false until a driver is set.
        /// </summary>
        public CanDriver Driver { get { return driver; } set { driver = value; } }

        private string pVendorName = "";
        private UInt32 pVendorID = 0;
        private string pProductName = "";
        private UInt32 pProductCode = 0;
        private UInt32 pRevisionNumber = 0;
        private byte pNodeID = 0;
        /// <summary>
        /// Set from SimpleBootUpSlave in the EDS DeviceInfo section; any value other than "0" makes
        /// it true.
        /// </summary>
        private Boolean iam_a_slave = true; // else master

        // ===================================================================
        // Can-Bus Conncetion
        // ===================================================================
        private CanDriver driver = null;

        // ===================================================================
        // Mapped Objects
        // ===================================================================

        public List<MappedObject> RXMappedObjects { get { return pRXMappedObjects; } set { pRXMappedObjects = value; } }
        /// <summary>
        /// Both setters replace the list object itself, so a caller that keeps the old list no
        /// longer sees the device's entries.
        /// </summary>
        public List<MappedObject> TXMappedObjects { get { return pTXMappedObjects; } set { pTXMappedObjects = value; } }

        private List<MappedObject> pRXMappedObjects = new List<MappedObject>();
        private List<MappedObject> pTXMappedObjects = new List<MappedObject>();

        // ===================================================================
        // State
        // ===================================================================
        private NodeState State = NodeState.Unknown_state;
        /// <summary>
        /// Holds one state per node ID and is refilled with Unknown_state by Init; the node's own
        /// state is held separately in State.
        /// </summary>
        private NodeState[] NMTTable = new NodeState[NMT_MAX_NODE_ID];

        // ===================================================================
        // Com Communication State
        // ===================================================================

        private CommunicationState ComState = new CommunicationState
        {
            csBoot_Up = 0,
            csSDO = 0,
            csEmergency = 0,
            csSYNC = 0,
            csLifeGuard = 0,//Heartbeat
            csPDO = 0
        };

        // ===================================================================
        // Dictionary Specification
        // ===================================================================
        private List<UInt16> mandatoryObjects = new List<UInt16>();
        /// <summary>
        /// Indexes collected from the EDS object list sections; ProcessSection keeps an object
        /// section only if its index appears in one of these lists.
        /// </summary>
        private List<UInt16> optionalObjects = new List<UInt16>();
        private List<UInt16> manufacturerObjects = new List<UInt16>();

        // ===================================================================
        // Diciotnary Info
        // ===================================================================
        private int NrOfTXPDO = 0x01; // default value. Instance of transmit pdo supported

        // ===================================================================
        // SDO Client/Server Transfer
        // ===================================================================
        private List<TransferSDO> transfers = new List<TransferSDO>(SDO_MAX_SIMULTANEOUS_TRANSFERS);

        // ===================================================================
        // Object Dictionary
        // ===================================================================
        public Dictionary<UInt16, ODEntry> ObjectDictionary = new Dictionary<UInt16, ODEntry>();

        // ===================================================================
        // Quick Index
        // ===================================================================
        private UInt32 error_cobid = 0;
        private QuickIndex quickIndexFirst = new QuickIndex();
        private QuickIndex quickIndexLast = new QuickIndex();

        /// <summary>
        /// Init stops every receive-PDO event timer before clearing the list, so no old timer keeps
        /// firing after a re-init.
        /// </summary>
        private List<PDOStatus> PDOStatusList = new List<PDOStatus>();
        private List<System.Timers.Timer> RxPDO_EventTimers = new List<System.Timers.Timer>();

        // ===================================================================
        // Consumer Heartbeat
        // ===================================================================
        private byte ConsumerHeartbeatCount = 0;
        /// <summary>
        /// ConsumerHeartbeatEntries and ConsumerHeartbeatTimers stay index-aligned: Init adds one
        /// entry for each subindex 1..N of 0x1016 and one null timer slot beside it.
        /// </summary>
        private List<UInt32> ConsumerHeartbeatEntries = new List<UInt32>();
        private List<System.Timers.Timer> ConsumerHeartbeatTimers = new List<System.Timers.Timer>();

        // ===================================================================
        // General Purpose
        // ===================================================================
        private Boolean toggle = false;


        // ===================================================================
        // Producre Heartheat Time
        // ===================================================================
        private UInt32 ProducerHeartbeatTime = 0;
        /// <summary>
        /// The period is read from 0x1017 sub 0 during Init, where the timer is also stopped and
        /// set to null.
        /// </summary>
        private System.Timers.Timer ProducerHeartbeatTimer;


        // ===================================================================
        // Node Guard
        // ===================================================================
        private UInt16 GuardTime = 0;
        /// <summary>
        /// GuardTime and LifeTimeFactor come from 0x100C and 0x100D. nodeGuardStatus has one byte
        /// per node ID and is reallocated, all zero, on each Init.
        /// </summary>
        private System.Timers.Timer GuardTimeTimer;
        private byte LifeTimeFactor = 0;
        private byte[] nodeGuardStatus = new byte[NMT_MAX_NODE_ID];


        // ===================================================================
        // SYNC Manager
        // ===================================================================
        private System.Timers.Timer syncTimer;
        /// <summary>
        /// SYNC COB-ID and cycle period, read from 0x1005 and 0x1006 sub 0; both stay 0 when the
        /// dictionary lacks those entries.
        /// </summary>
        private UInt32 COB_ID_Sync = 0;
        private UInt32 Sync_Cycle_Period = 0;
        
        /// <summary>
        /// Keeps the driver only; nothing is started or loaded until Init runs.
        /// </summary>
        public CanOpenDev(CanDriver canDriverInterface)
        {
            driver = canDriverInterface;
        }

        /// <summary>
        /// Leaves the driver null. The instance can still parse an EDS, as LoadSlavePDOToMaster
        /// does, or receive a driver later through Driver.
        /// </summary>
        public CanOpenDev()
        {
        }


        /// <summary>
        /// Adds func to the callback list of one subentry. The call is silently ignored when the
        /// index is missing or subindex is not below the subentry count; an index with 3 subentries
        /// accepts subindex 0 to 2. There is no duplicate check, so adding the same func twice
        /// registers it twice.
        /// </summary>
        public void SetCallback(Func<CanOpenDev, UInt16, Byte, UInt32> func, UInt16 index, Byte subindex)
        {
            if (ObjectDictionary.ContainsKey(index) && ObjectDictionary[index].SubEntry.Count > subindex) { 
                ObjectDictionary[index].SubEntry[subindex].Callbacks.Add(func); 
            }
        }

        /// <summary>
        /// Brings the device up from an EDS file and returns true on success. The order matters:
        /// the driver is initialised first, then the dictionary is loaded, and only then are
        /// communication parameters read, because they come from dictionary entries. A null driver,
        /// a failed driver.Init() and a missing file all end in the same debug message and false;
        /// when only the file is missing, pNodeID has already been set.
        /// </summary>
        public Boolean Init(String pathToEDSFile, Byte nodeID, Boolean goToInitState)
        {
            if (driver != null)
            {
                if (driver.Init())
                {
                    pNodeID = nodeID;

                    if (File.Exists(pathToEDSFile))
                    {
                        LoadDictionary(pathToEDSFile);
                        // Unsubscribing before subscribing leaves exactly one handler attached
                        // even if Init runs more than once. Removal matches a delegate with the
                        // same target and method and does nothing when none is attached.
                        driver.CanDataReceived -= new EventHandler<CanMsgEventArgs>(driver_CanDataReceived);
                        driver.CanDataReceived += new EventHandler<CanMsgEventArgs>(driver_CanDataReceived);
                    
                        // Bind from EDS to PDO related entries
                        RefreshPDO();

                        // re-init PDO together with device
                        int i = 0;
                        // Old receive-PDO timers are stopped before the list is cleared; clearing
                        // alone would drop the references while the timers kept running.
                        for (i = 0; i < RxPDO_EventTimers.Count; i++)
                        {
                            if(RxPDO_EventTimers[i] != null) RxPDO_EventTimers[i].Stop();
                        }
                        RxPDO_EventTimers.Clear();

                        //Init values and state
                        for (i = 0; i < transfers.Count; i++)
                        {
                            if (transfers[i] != null && transfers[i].timer != null) transfers[i].timer.Stop();
                        }
                        // After any running transfer timer is stopped, the SDO slots are rebuilt
                        // as SDO_MAX_SIMULTANEOUS_TRANSFERS (4) fresh TransferSDO objects, so a
                        // re-init drops every transfer in progress.
                        transfers.Clear();
                        for (i = 0; i < SDO_MAX_SIMULTANEOUS_TRANSFERS; i++)
                        {
                            transfers.Add(new TransferSDO());
                        }

                        // The local state returns to Unknown_state and only moves on through
                        // setState, either here when goToInitState is true or later through
                        // StartDevice.
                        State = NodeState.Unknown_state;
                        // ===================================================================
                        // Com Communication State
                        // ===================================================================
                        ComState = new CommunicationState
                        {
                            csBoot_Up = 0,
                            csEmergency = 0,
                            csLifeGuard = 0,
                            csLSS = 0,
                            csPDO = 0,
                            csSDO = 0,
                            csSYNC = 0
                        };
                    
                        // ===================================================================
                        // Consumer Heartbeat
                        // ===================================================================

                        if (ObjectDictionary.ContainsKey(0x1016)) ConsumerHeartbeatCount = Convert.ToByte(ObjectDictionary[0x1016].SubEntry[0].Value); else ConsumerHeartbeatCount = 0;
                        // Subindex 0 of 0x1016 gives the entry count N, and subindexes 1 to N hold
                        // one consumer heartbeat entry each; N = 2 reads SubEntry[1] and
                        // SubEntry[2].
                        ConsumerHeartbeatEntries.Clear();
                        
                        // Running consumer heartbeat timers are stopped before the list is
                        // cleared, for the same reason as the PDO timers above.
                        for (i = 0; i < ConsumerHeartbeatTimers.Count; i++)
                        {
                            if (ConsumerHeartbeatTimers[i] != null) ConsumerHeartbeatTimers[i].Stop();
                        }
                        ConsumerHeartbeatTimers.Clear();

                        // One null placeholder timer per entry keeps the two lists the same length
                        // and in the same order.
                        for (i = 0; i < ConsumerHeartbeatCount; i++)
                        {
                            ConsumerHeartbeatEntries.Add(Convert.ToUInt32(ObjectDictionary[0x1016].SubEntry[i + 1].Value));
                            ConsumerHeartbeatTimers.Add(null);
                        }

                    
                        // ===================================================================
                        // Producer Heartbeat
                        // ===================================================================
                        if (ObjectDictionary.ContainsKey(0x1017))                            ProducerHeartbeatTime = Convert.ToUInt32(ObjectDictionary[0x1017].SubEntry[0].Value);                        else ProducerHeartbeatTime = 0;
                        // The producer heartbeat period comes from 0x1017 sub 0, or 0 when that
                        // entry is missing; any running timer is stopped and dropped.
                        if (ProducerHeartbeatTimer != null) ProducerHeartbeatTimer.Stop();
                        ProducerHeartbeatTimer = null;

                    
                        // node ID table
                        NMTTable = Enumerable.Repeat(NodeState.Unknown_state, NMT_MAX_NODE_ID).ToArray();

                        // ===================================================================
                        // Guard Time/Life TimeFactor
                        // ===================================================================
                        if (GuardTimeTimer != null) GuardTimeTimer.Stop();
                        GuardTimeTimer = null;
                        // Guard time and life time factor come from 0x100C and 0x100D sub 0; each
                        // is 0 when its entry is absent.
                        if (ObjectDictionary.ContainsKey(0x100C)) GuardTime = Convert.ToUInt16(ObjectDictionary[0x100C].SubEntry[0].Value); else GuardTime = 0;
                        if (ObjectDictionary.ContainsKey(0x100D)) LifeTimeFactor = Convert.ToByte(ObjectDictionary[0x100D].SubEntry[0].Value); else LifeTimeFactor = 0;
                        nodeGuardStatus = new byte[NMT_MAX_NODE_ID];

                        // ===================================================================
                        // SYNC Manager
                        // ===================================================================
                        if (syncTimer != null) syncTimer.Stop();
                        syncTimer = null;
                        if (ObjectDictionary.ContainsKey(0x1005)) COB_ID_Sync = Convert.ToUInt32(ObjectDictionary[0x1005].SubEntry[0].Value); else COB_ID_Sync = 0;
                        if (ObjectDictionary.ContainsKey(0x1006)) Sync_Cycle_Period = Convert.ToUInt32(ObjectDictionary[0x1006].SubEntry[0].Value); else Sync_Cycle_Period = 0;
                        toggle = false;

                        // ===================================================================
                        // Emergency Message
                        // ===================================================================
                        if (ObjectDictionary.ContainsKey(0x1014)) error_cobid = Convert.ToUInt32(ObjectDictionary[0x1014].SubEntry[0].Value); else error_cobid = 0;

	
                        // ===================================================================
                        // Quick Index (PDO specific)
                        // ===================================================================
                        RefreshQuickIndex();
                        SetMappedObjects();// set reference as class instance variable to speed-up data transfer

                        // With goToInitState false, the device stays in Unknown_state, and
                        // StartDevice can be called later to enter Initialisation.
                        if (goToInitState)
                        {
                            this.setState(this, NodeState.Initialisation);
                        }

                        return true;
                    }
                }
            }
            Debug.WriteLine("Driver cannot be initialised");
            return false;
        }
        /// <summary>
        /// Enters Initialisation through setState. It does not reload the dictionary or parameters;
        /// those come from Init.
        /// </summary>
        public void StartDevice()
        {
            this.setState(this, NodeState.Initialisation);
        }
        /// <summary>
        /// Moves this device to Stopped through setState.
        /// </summary>
        public void StopDevice()
        {
            this.setState(this, NodeState.Stopped);
        }

        /// <summary>
        /// Parses a slave EDS into a temporary device and adds its transmit PDOs to master, not to
        /// this instance. Slave transmit communication entries 0x1800 to 0x19FF go in through
        /// AddPDORX, and slave transmit mappings 0x1A00 to 0x1BFF go in through AddPDORXMap, which
        /// also receives the slave device. The master's PDO bindings and mapped objects are then
        /// rebuilt. A missing file leaves master unchanged.
        /// </summary>
        public void LoadSlavePDOToMaster(String pathToSlaveEDSFile, Byte slaveID, CanOpenDev master)
        {
            CanOpenDev slaveDevice = new CanOpenDev();
            if (File.Exists(pathToSlaveEDSFile))
            {
                // The slave instance carries slaveID as its NodeID before its dictionary is
                // loaded.
                slaveDevice.NodeID = slaveID;
                slaveDevice.LoadDictionary(pathToSlaveEDSFile);

                //add PDO TX (to slave device) Change to RX, because Transmit PDO generare received
                //PDO TX      0x1800 - 0x19FF 
                //PDO TX mapping 0x1A00 - 0x1BFF 

                foreach (ODEntry entry in slaveDevice.ObjectDictionary.Where(a => a.Key >= 0x1800 && a.Key < 0x1A00).Select(b => b.Value))
                {
                    master.AddPDORX(entry);
                }
                //add PDO TX mapping (to slave device) as RX mapping

                foreach (ODEntry entry in slaveDevice.ObjectDictionary.Where(a => a.Key >= 0x1A00 && a.Key < 0x1C00).Select(b => b.Value))
                {
                    master.AddPDORXMap(entry, slaveDevice);
                }
                // Rebinding runs once, after every slave entry has been added, rather than once
                // per entry.
                master.RefreshPDO();
                master.SetMappedObjects();
            }
        }

        /// <summary>
        /// Every frame from the driver is handed to canDispatch with this device as the target.
        /// </summary>
        void driver_CanDataReceived(object sender, CanMsgEventArgs e)
        {
            canDispatch(this, e.msg);
        }

        /// <summary>
        /// Stores one parsed EDS section in ObjectDictionary, creating the index entry on first
        /// use. Sections with ObjectType 0x07 become subentries, and the list is kept so that a
        /// subentry's position equals its subindex. Any other ObjectType overwrites the index-level
        /// fields instead. A plain index section of type 0x07 therefore lands at SubEntry[0], which
        /// is where Init reads values such as 0x1017.
        /// </summary>
        private void AddODEntry(ushort index, byte subindex, ODSubEntry entry)
        {
            if (!ObjectDictionary.ContainsKey(index))
            {
                ObjectDictionary[index] = new ODEntry();
            }

            if (entry.ObjectType== 0x07)
            {
                // subindex is used
                if (ObjectDictionary[index].SubEntry.Count == subindex)
                {
                    // This is the next free position: Count equals subindex, so inserting there
                    // appends.
                    ObjectDictionary[index].SubEntry.Insert(subindex, entry);
                }
                else if (ObjectDictionary[index].SubEntry.Count > subindex)
                {
                    // The position is already taken, for example by a filler or an earlier section
                    // with the same subindex, and the new entry replaces it.
                    ObjectDictionary[index].SubEntry[subindex] = entry;
                }
                else //subindex shout be added
                {
                    // Gaps are padded with readable and writable uint8 fillers of value 0 until
                    // Count reaches subindex; with Count 1 and subindex 3, fillers go to 1 and 2
                    // and the entry to 3. A filler's Index joins the index and its position as hex
                    // text, so 0x1016 at position 2 gives 0x101602.
                    while (ObjectDictionary[index].SubEntry.Count < subindex)
                    {
                        ObjectDictionary[index].SubEntry.Add(new ODSubEntry
                        {
                            Type = ODType.uint8,
                            Value = (byte)0x00,
                            Name = "Compatibility Entry",
                            Attribute = ODAttribute.WritePermission | ODAttribute.ReadPermission,
                            Callbacks = new List<Func<CanOpenDev, UInt16, Byte, UInt32>>(),
                            Index = Convert.ToUInt32(index.ToString("X4") + ObjectDictionary[index].SubEntry.Count.ToString("X2"), 16)
                        });
                    }
                    //add subindex
                    ObjectDictionary[index].SubEntry.Insert(subindex, entry);
                }
            }
            else
            {
                // update main index
                ObjectDictionary[index].Attribute = entry.Attribute;
                // Callbacks are copied into a new list, so the stored entry does not share the
                // list object of the parsed entry.
                ObjectDictionary[index].Callbacks = new List<Func<CanOpenDev, UInt16, Byte, UInt32>>();
                foreach (var cb in entry.Callbacks)
                {
                    ObjectDictionary[index].Callbacks.Add(cb);
                }
                ObjectDictionary[index].Index = entry.Index;
                ObjectDictionary[index].Name = entry.Name;
                ObjectDictionary[index].Type = entry.Type;
                ObjectDictionary[index].Value = entry.Value;
            }
        }

        /// <summary>
        /// Parses one EDS section, given as its lines with the header first, into device; an empty
        /// section does nothing. DeviceInfo fills the identity fields, and the three object list
        /// sections collect allowed indexes. Any other header that parses as a hex index or
        /// index-sub pair becomes an ODSubEntry stored through AddODEntry. FileInfo, DummyUsage,
        /// Comments and headers that are not hex are skipped.
        /// </summary>
        private void ProcessSection(List<String> section, CanOpenDev device)
        {
            if (section.Count > 0)
            {
                //  Manage [FileInfo]
                String str = section[0];
                switch (str)
                {
                    case "[FileInfo]":
                        break;
                    case "[DeviceInfo]":
                        //Information about the device described in the file
                        // Se si analizzano più file EDS possono sovrapporsi le informazioni del dispositivo (bisogna aver cura di caricare i dati corretti)
                        foreach (string line in section.Where(a => a != "[DeviceInfo]"))
                        {
                            // Lines are read as key=value; a line with no '=' or with more than
                            // one is skipped, because Split has to give exactly two parts.
                            String[] values = line.Split('=');
                            if (values.Length == 2) {
                                str = values[0];
                                switch (str)
                                {
                                    case "VendorName":
                                        device.pVendorName = values[1];
                                        break;
                                    case "VendorNumber":
                                        // Hex fields drop a "0x" prefix and parse as hex, so
                                        // "0x12" and "12" both give 0x12.
                                        device.pVendorID = UInt32.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
                                        break;
                                    case "ProductName":
                                        device.pProductName = values[1];
                                        break;
                                    case "ProductNumber":
                                        device.pProductCode = UInt32.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);  
                                        break;
                                    case "RevisionNumber":
                                        device.pRevisionNumber = UInt32.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
                                        break;
                                    case "SimpleBootUpSlave":
                                        device.iam_a_slave = (values[1] != "0");
                                        break;
                                    case "NrOfTXPDO":
                                        // NrOfTXPDO is parsed as decimal, unlike the hex identity
                                        // fields; a non-numeric value throws.
                                        device.NrOfTXPDO = Int32.Parse(values[1]);
                                        break;
                                }
                            }
                        }
                        break;
                    case "[DummyUsage]":
                        break;
                    case "[Comments]":
                        break;
                    case "[MandatoryObjects]":
                        //Optional comma separated list of mandatory objects
                        foreach (string line in section.Where(a => a != "[MandatoryObjects]"))
                        {
                            String[] values = line.Split('=');
                            if (values.Length == 2)
                            {
                                try
                                {

                                    UInt16 _aux = 0;
                                    // List sections hold a count line and numbered lines. The
                                    // TryParse on the key keeps only numbered lines, so
                                    // SupportedObjects=3 is skipped and 1=0x1000 adds 0x1000. A
                                    // value that fails hex parsing is logged and skipped, and the
                                    // optional and manufacturer lists follow the same rule.
                                    if (UInt16.TryParse(values[0], out _aux))
                                    {
                                        device.mandatoryObjects.Add(UInt16.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber));
                                    }
                                }
                                catch (Exception ex) { Debug.WriteLine("Object list entry not read: {0}, {1}", line, ex.Message); }
                            }
                        }
                        break;
                    case "[OptionalObjects]":
                        //Optional comma separated list of optional objects
                        foreach (string line in section.Where(a => a != "[OptionalObjects]"))
                        {
                            String[] values = line.Split('=');
                            if (values.Length == 2)
                            {
                                try
                                {

                                    UInt16 _aux = 0;
                                    if (UInt16.TryParse(values[0], out _aux))
                                    {
                                        device.optionalObjects.Add(UInt16.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber));
                                    }
                                }
                                catch (Exception ex) { Debug.WriteLine("Object list entry not read: {0}, {1}", line, ex.Message); }
                            }
                        }
                        break;
                    case "[ManufacturerObjects]":
                        //Optional comma separated list of manufacturer objects
                        foreach (string line in section.Where(a => a != "[ManufacturerObjects]"))
                        {
                            String[] values = line.Split('=');
                            if (values.Length == 2)
                            {
                                try
                                {

                                    UInt16 _aux = 0;
                                    if (UInt16.TryParse(values[0], out _aux))
                                    {
                                        device.manufacturerObjects.Add(UInt16.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber));
                                    }
                                }
                                catch (Exception ex) { Debug.WriteLine("Object list entry not read: {0}, {1}", line, ex.Message); }
                            }
                        }
                        break;
                    default:
                        // Headers shorter than three characters, such as "[]", are skipped before
                        // any index parsing.
                        if (section[0].Length < 3) break;
                        //% Object Dictionary. Syntax:
                        //% <Index> <ObjectType> <Name> [<StorageLocation> <Attribute> <DefaultValue> | \
                        // << [VALUE_RANGE] { <ListOfValues> | MinValue <MinValue> MaxValue <MaxValue> } > \
                        //<ObjectName> ]
                        Boolean issubIndex = false,isIndex = false;
                        byte _subindex = 0;
                        UInt16 _index = 0;
                            
                        // An index-sub header such as [1016sub2] loses its brackets and splits on
                        // "sub" into "1016" and "2", giving index 0x1016 and subindex 2, both read
                        // as hex.
                        if (section[0].Contains("sub"))
                        {
                            String[] indexes = section[0].Replace("[", "").Replace("]", "").Split(new string[] { "sub" }, StringSplitOptions.RemoveEmptyEntries);
                            _subindex = byte.Parse(indexes[1], System.Globalization.NumberStyles.HexNumber);
                            _index = UInt16.Parse(indexes[0], System.Globalization.NumberStyles.HexNumber);
                            issubIndex = true;
                        }
                        else
                        {
                            // A plain header such as [1018] gives index 0x1018 with subindex 0. A
                            // header that is not hex, such as a section name, sets isIndex to
                            // false and the section is dropped.
                            isIndex = UInt16.TryParse(section[0].Replace("[", "").Replace("]", ""), System.Globalization.NumberStyles.HexNumber, null, out _index);
                        }


                        if (issubIndex || isIndex)
                        {
                            // Only indexes already collected from the object list sections are
                            // kept, so those list sections have to be processed before the object
                            // sections for any object to be added.
                            if (mandatoryObjects.Contains(_index) ||
                                optionalObjects.Contains(_index) ||
                                manufacturerObjects.Contains(_index))
                            {
                                ODSubEntry myEntry = new ODSubEntry();
                                // Index packs the index and subindex into one number through hex
                                // text: 0x1A00 and 0x01 give "1A0001", parsed as 0x1A0001.
                                myEntry.Index = UInt32.Parse(_index.ToString("X4") + _subindex.ToString("X2"), System.Globalization.NumberStyles.HexNumber);
                                // Keys are applied in file order, so DataType has to come before
                                // DefaultValue for the value to be converted with the right type.
                                for (int i = 1; i < section.Count; i++)
                                {
                                    String[] values = section[i].Split('=');
                                    if (values.Length == 2)
                                    {
                                        str = values[0];
                                        switch (str)
                                        {
                                            case "ParameterName":
                                                myEntry.Name = values[1];
                                                break;
                                            case "ObjectType":
                                                myEntry.ObjectType = byte.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber); 
                                                break;
                                            case "DataType":
                                                myEntry.Type = (ODType)UInt16.Parse(values[1].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
                                                break;
                                            case "AccessType":
                                                // Access types other than ro, rw and wo, such as
                                                // const, leave Attribute at its default.
                                                switch (values[1])
                                                {
                                                    case "ro":
                                                        myEntry.Attribute = ODAttribute.ReadPermission;
                                                        break;
                                                    case "rw":
                                                        myEntry.Attribute = ODAttribute.WritePermission | ODAttribute.ReadPermission;
                                                        break;
                                                    case "wo":
                                                        myEntry.Attribute = ODAttribute.WritePermission;
                                                        break;
                                                    default:
                                                        break;
                                                }
                                                break;
                                            case "DefaultValue":
                                                // A default such as $NODEID+0x180 is reduced to
                                                // "0x180" and converted, and the node ID is added
                                                // when the result is a uint; with NodeID 5 that
                                                // gives 0x185. The NodeID used is that of the
                                                // instance running the parse, not that of device.
                                                if (values[1].Contains("$NODEID"))
                                                {
                                                    uint? nodeIdValue = ConvertToType(values[1].Replace("$NODEID", "").Replace("+", ""), myEntry.Type) as uint?;
                                                    if (nodeIdValue != null)
                                                    {
                                                        myEntry.Value = nodeIdValue.Value + NodeID;
                                                    }
                                                }
                                                else
                                                {
                                                    // When conversion returns null, the entry keeps its
                                                    // previous Value.
                                                    myEntry.Value = ConvertToType(values[1], myEntry.Type) ?? myEntry.Value;
                                                }
                                                break;
                                            // PDOMapping and unknown keys are read but not stored.
                                            case "PDOMapping":
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                // The entry is stored on device even when its section filled only
                                // some of the fields.
                                device.AddODEntry(_index, _subindex, myEntry);
                            }
                        }
                        break;
                }
            }
        }
    }
}

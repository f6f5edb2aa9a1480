using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CanOpen
{
    public partial class CanOpenDev
    {
        #region PDO index handling
        /// <summary>
        /// detects first and last PDO related entries in OD
        /// </summary>
        private void RefreshQuickIndex()
        {
            //reset first index
            if (ObjectDictionary.ContainsKey((ushort)Indexes.SDO_SVR)) 
                quickIndexFirst.SDO_SVR = (ushort)Indexes.SDO_SVR;
            else  quickIndexFirst.SDO_SVR = 0;
            if (ObjectDictionary.ContainsKey((ushort)Indexes.SDO_CLT))
                quickIndexFirst.SDO_CLT = (ushort)Indexes.SDO_CLT; 
            else  quickIndexFirst.SDO_CLT = 0;
            if (ObjectDictionary.ContainsKey((ushort)Indexes.PDO_RCV))
                quickIndexFirst.PDO_RCV = (ushort)Indexes.PDO_RCV; 
            else quickIndexFirst.PDO_RCV = 0;
            if (ObjectDictionary.ContainsKey((ushort)Indexes.PDO_RCV_MAP))
                quickIndexFirst.PDO_RCV_MAP = (ushort)Indexes.PDO_RCV_MAP; 
            else quickIndexFirst.PDO_RCV_MAP = 0;
            if (ObjectDictionary.ContainsKey((ushort)Indexes.PDO_TRS))
                quickIndexFirst.PDO_TRS = (ushort)Indexes.PDO_TRS; 
            else quickIndexFirst.PDO_TRS = 0;
            if (ObjectDictionary.ContainsKey((ushort)Indexes.PDO_TRS_MAP))
                quickIndexFirst.PDO_TRS_MAP = (ushort)Indexes.PDO_TRS_MAP; 
            else quickIndexFirst.PDO_TRS_MAP = 0;
            //********************************************************************************

            // find last available and increment index
            quickIndexLast.SDO_SVR = 
                ObjectDictionary.Keys.Where(a => a >= 
                                                (ushort)Indexes.SDO_SVR && a <= (ushort)Indexes.SDO_SVR + 127).OrderByDescending(b => b).
                FirstOrDefault();
            quickIndexLast.SDO_CLT = 
                ObjectDictionary.Keys.Where(a => a >= 
                                                (ushort)Indexes.SDO_CLT && a <= (ushort)Indexes.SDO_CLT + 127).OrderByDescending(b => b).
                FirstOrDefault();
            quickIndexLast.PDO_RCV = 
                ObjectDictionary.Keys.Where(a => a >= 
                                                (ushort)Indexes.PDO_RCV && a < (ushort)Indexes.PDO_RCV + 511).OrderByDescending(b => b).
                FirstOrDefault();
            quickIndexLast.PDO_RCV_MAP = 
                ObjectDictionary.Keys.Where(a => a >= 
                                                (ushort)Indexes.PDO_RCV_MAP && a < (ushort)Indexes.PDO_RCV_MAP + 511).OrderByDescending(b => b).
                FirstOrDefault();
            quickIndexLast.PDO_TRS = 
                ObjectDictionary.Keys.Where(a => a >= 
                                                (ushort)Indexes.PDO_TRS && a < (ushort)Indexes.PDO_TRS + 511).OrderByDescending(b => b).
                FirstOrDefault();
            quickIndexLast.PDO_TRS_MAP = 
                ObjectDictionary.Keys.Where(a => a >= 
                                                (ushort)Indexes.PDO_TRS_MAP && a < (ushort)Indexes.PDO_TRS_MAP + 511).OrderByDescending(b => b).
                FirstOrDefault();
            //********************************************************************************
        }

        /// <summary>
        /// adds a PDO since all available PDOs in class are used
        /// </summary>
        /// <param name="entry"></param>
        private void AddPDORX(ODEntry entry)
        {
            if (quickIndexFirst.PDO_RCV >= (ushort)Indexes.PDO_RCV
                && quickIndexLast.PDO_RCV < (ushort)Indexes.PDO_RCV + 511)
                ++quickIndexLast.PDO_RCV;
            else if(quickIndexFirst.PDO_RCV == 0)
                quickIndexFirst.PDO_RCV = quickIndexLast.PDO_RCV = (ushort)Indexes.PDO_RCV;
            else
                return;
                
            ++NrOfTXPDO;
            uint IndexOffset = (uint)(entry.Index - (quickIndexLast.PDO_RCV << 8));
            entry.Name = entry.Name.Replace("Transmit", "Receive");

            foreach (var sub in entry.SubEntry)
            {
                sub.Index -= IndexOffset;
                sub.Name = sub.Name.Replace("Transmit", "Receive");
            }
            entry.Index -= IndexOffset;
            if (!ObjectDictionary.ContainsKey((ushort)(entry.Index >> 8)))
            {
                ObjectDictionary[(ushort)(entry.Index >> 8)] = entry;
            }
        }

        /// <summary>
        /// adds a mapping object since all available mapping objects in class are used
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="source"></param>
        private void AddPDORXMap(ODEntry entry, CanOpenDev source)
        {
            // first entry ?
            if (quickIndexFirst.PDO_RCV_MAP >= (ushort)Indexes.PDO_RCV_MAP
                && quickIndexLast.PDO_RCV_MAP < (ushort)Indexes.PDO_RCV_MAP + 511)
                ++quickIndexLast.PDO_RCV_MAP;
            else if (quickIndexFirst.PDO_RCV_MAP == 0)
                quickIndexFirst.PDO_RCV_MAP = quickIndexLast.PDO_RCV_MAP = (ushort)Indexes.PDO_RCV_MAP;
            else
                return;

            uint IndexOffset = (uint)(entry.Index - (quickIndexLast.PDO_RCV_MAP << 8));
            entry.Name = entry.Name.Replace("Transmit", "Receive");

            foreach (var sub in entry.SubEntry)
            {
                sub.Index -= IndexOffset;
                sub.Name = sub.Name.Replace("Transmit", "Receive");
            }
            entry.Index -= IndexOffset;

            // not yet in our object dictionary
            if (!ObjectDictionary.ContainsKey((ushort)(entry.Index >> 8)))
            {
                // get all mapped OD entries and add them
                for (int i = 1; i <= Convert.ToByte(entry.SubEntry[0].Value); ++i)
                {
                    ushort TargetIndex = 0x2000;
                    // Is there already an entry in OD ? 
                    ushort highIndex =
                        ObjectDictionary.Keys
                        .Where(a => a >= 0x2000 && a < 0x6000)
                        .OrderByDescending(b => b)
                        .FirstOrDefault();

                    // yep, than choose next one
                    if (highIndex != 0)
                        TargetIndex = ++highIndex;

                    Debug.WriteLine("Got mapping parameter at index: " + TargetIndex.ToString("X4"));

                    // the mapped object's index is held in the upper bits of the mapping entry
                    ushort mappedIndex = (ushort)(Convert.ToUInt32(entry.SubEntry[i].Value) >> 16); 
                    
                    // get entry from second object dictionary
                    ODEntry mappedEntry = source.ObjectDictionary[mappedIndex];

                    // change index offset and add to our object dictionary
                    IndexOffset = ((uint)mappedIndex - (uint)TargetIndex) << 8;
                    foreach (var sub in mappedEntry.SubEntry)
                    {
                        sub.Index -= IndexOffset;
                    }
                    mappedEntry.Index -= IndexOffset;
                    ObjectDictionary[TargetIndex] = mappedEntry;
                    entry.SubEntry[i].Value = ((uint)TargetIndex << 16) | (Convert.ToUInt32(entry.SubEntry[i].Value) & 0xFFFF);
                }
                // now add the mapping parameter entry
                ObjectDictionary[(ushort)(entry.Index >> 8)] = entry;
            }
        }

        /// <summary>
        /// Refreshes PDO status last read time
        /// </summary>
        private void RefreshPDO()
        {
            for (int i = 0; i < PDOStatusList.Count; ++i )
            {
                if (PDOStatusList[i] != null)
                {
                    if (PDOStatusList[i].event_timer != null)
                        PDOStatusList[i].event_timer.Stop();

                    if (PDOStatusList[i].inhibit_timer != null)
                        PDOStatusList[i].inhibit_timer.Stop();
                }
            }

            // reset list
            PDOStatusList.Clear();

            // refill list with last timediffs
            for (int i = 0; i < NrOfTXPDO; ++i)
            {
                PDOStatusList.Add(new PDOStatus());
            }
        }

        /// <summary>
        /// reads PDO mapped objects 
        /// </summary>
        private void SetMappedObjects()
        {
            ushort start = quickIndexFirst.PDO_TRS_MAP;
            pTXMappedObjects.Clear();
            pRXMappedObjects.Clear();

            for (; start <= quickIndexLast.PDO_TRS_MAP; ++start)
            {
                if (start == 0)
                    break;
                for (int i = 1; i <= Convert.ToByte(ObjectDictionary[start].SubEntry[0].Value); ++i)
                {
                    var id = Convert.ToUInt32(ObjectDictionary[start].SubEntry[i].Value);
                    Debug.WriteLine("Got mapping parameter at index: " + id.ToString("X4"));

                    if (ObjectDictionary.ContainsKey((ushort)(id >> 16)))
                    {
                      pTXMappedObjects.Add(new MappedObject((ushort)(id >> 16), 0, this));
                    }
                }
            }

            start = quickIndexFirst.PDO_RCV_MAP;

            for (; start <= quickIndexLast.PDO_RCV_MAP; ++start)
            {
                if (start == 0)
                    return;
                for (int i = 1; i <= Convert.ToByte(ObjectDictionary[start].SubEntry[0].Value); ++i)
                {
                    var id = Convert.ToUInt32(ObjectDictionary[start].SubEntry[i].Value);
                    Debug.WriteLine("Got mapping parameter at index: " + id.ToString("X4"));

                    if (ObjectDictionary.ContainsKey((ushort)(id >> 16)))
                    {
                        pRXMappedObjects.Add(new MappedObject((ushort)(id >> 16), 0, this));
                    }
                }
            }
        }
        #endregion

        #region core functions
        
        /// <summary>
        /// function loads an EDS file and parses it into ObjectDictionary
        /// </summary>
        /// <param name="pathToEDSFile">file to be opened and parsed</param>
        private void LoadDictionary(string pathToEDSFile)
        {
            ObjectDictionary.Clear();

            if (!File.Exists(pathToEDSFile))
                return;

            using (var file = new StreamReader(pathToEDSFile))
            {
                pRXMappedObjects.Clear();
                pTXMappedObjects.Clear();
                

                //load dictionary
                var sectionList = new List<string>();
                var firstsection = false;
                while (!file.EndOfStream)
                {
                    var s = file.ReadLine();

                    if (s.Length > 0 && s[0] == '[' && s[s.Length - 1] == ']')
                    {
                        if (!firstsection)
                        {
                            firstsection = true;
                            sectionList.Add(s);
                        }
                        else
                        {
                            ProcessSection(sectionList, this);
                            sectionList.Clear();
                            sectionList.Add(s);

                            firstsection = true;
                        }

                    }
                    else
                    {
                        sectionList.Add(s);
                    }
                }

                //process the last section of the file. also the first section if there is no section in the file.
                ProcessSection(sectionList, this);
            }
        }
        #endregion

        #region state functions

        /// <summary>
        /// this function start, stop or reset the slave.we handle the command directly.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="msg"></param>
        private void proceedNMTstateChange(CanOpenDev device, CanMsg msg)
        {
            if (device.State == NodeState.Pre_operational ||
                device.State == NodeState.Operational ||
                device.State == NodeState.Stopped)
            {
#if DEBUG
                Debug.WriteLine("NMT received. for node : {0:X} ", msg.Data[1]);
#endif
                if (0 == msg.Data[1] || msg.Data[1] == device.NodeID)
                {
                    switch (msg.Data[0])
                    {
                        case (byte)CsNmt.CS_START: // start CS nmt 
                            // that is only possible for the state PRE_OPERATIONAL or STOPPED
                            if (device.State == NodeState.Pre_operational ||
                                device.State == NodeState.Stopped)
                            {
                                setState(device, NodeState.Operational);
                            }
                            break;
                        case (byte)CsNmt.CS_STOP:
                            if (device.State == NodeState.Pre_operational ||
                                device.State == NodeState.Operational)
                                setState(device, NodeState.Stopped);
                            break;
                        case (byte)CsNmt.CS_ENTER_PRE_OPERATIONAL:
                            if (device.State ==NodeState.Operational ||
                                device.State == NodeState.Stopped)
                                setState(device, NodeState.Pre_operational);
                            break;
                        case (byte)CsNmt.CS_RESET_NODE:
                            // post the reset node message
                            if (device.NodeResetHandler != null)
                                device.NodeResetHandler(this, new DevInfoArgs { dev = device });
                            setState(device, NodeState.Initialisation);

                            break;
                        case (byte)CsNmt.CS_RESET_COMMUNICATION:
                            // node id will remain the same
                            var nodeid = device.NodeID;
                            // post the reset communication message
                            if (device.CommunicationsResetHandler != null)
                                device.CommunicationsResetHandler(this, new DevInfoArgs { dev = device });
                            // re-storethe node id
                            device.pNodeID = nodeid;
                            setNodeId(device, nodeid);
                            // set the acknowledge event and change state to initialized
                            setState(device, NodeState.Initialisation);
                            break;
                        default: // ignore others
                            break;
                    }

                }

            }
        }

        /// <summary>
        /// This is called once as Boot-up object when the slave enters on its initial state,
        /// i.e the state initialization.
        /// This will cause transition from initialization state to pre_operation.
        /// If the transition is successful, a heart beat message will be transmitted,
        /// else it will be stuck in the initialization state.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private bool slaveSendBootUp(CanOpenDev device)
        {
            CanMsg msg = new CanMsg();
            Debug.WriteLine("Send a Boot-Up msg ");
            ushort id = (ushort)((ushort)CS_Commands.CS_PRODUCER_NMT_ERROR_CONTROL | device.NodeID);
            msg.ID = id;
            msg.MsgType = MsgTypes.MSGTYPE_STANDARD;
            msg.MsgLen = 1;
            msg.Data[0] = 0;

            return driver.SendMsg(msg);
        }
        #endregion

        #region event functions

        public event EventHandler<DevInfoArgs> NMT_Slave_Node_Reset_Callback
        {
            add { NodeResetHandler += value; }
            remove { NodeResetHandler -= value; }
        }
        public event EventHandler<DevInfoArgs> NMT_Slave_Communications_Reset_Callback
        {
            add { CommunicationsResetHandler += value; }
            remove { CommunicationsResetHandler -= value; }
        }
        public event EventHandler<DevInfoArgs> HeartbeatError_Callback
        {
            add { ConsumerHeartbeatFailed += value; }
            remove { ConsumerHeartbeatFailed -= value; }
        }
        public event EventHandler<DevInfoArgs> PostSlaveStateChanged_Callback
        {
            add { NodeStateChanged += value; }
            remove { NodeStateChanged -= value; }
        }
        public event EventHandler<DevInfoArgs> PostSlaveBootup_Callback
        {
            add { NodeBootedUp += value; }
            remove { NodeBootedUp -= value; }
        }
        public event EventHandler<DevInfoArgs> RxPDO_EventTimers_Callback
        {
            add { RxPDOEventTimerHandler += value; }
            remove { RxPDOEventTimerHandler -= value; }
        }
        public event EventHandler<DevInfoArgs> PostEMCY_Callback
        {
            add { EmergencyHandler += value; }
            remove { EmergencyHandler -= value; }
        }
        public event EventHandler<DevInfoArgs> Initialisation_Callback
        {
            add { InitialisationEntered += value; }
            remove { InitialisationEntered -= value; }
        }
        public event EventHandler<DevInfoArgs> PreOperational_Callback
        {
            add { PreOperationalEntered += value; }
            remove { PreOperationalEntered -= value; }
        }
        public event EventHandler<DevInfoArgs> Operational_Callback
        {
            add { OperationalEntered += value; }
            remove { OperationalEntered -= value; }
        }
        public event EventHandler<DevInfoArgs> Stopped_Callback
        {
            add { StoppedEntered += value; }
            remove { StoppedEntered -= value; }
        }
        public event EventHandler<DevInfoArgs> PostSync_Callback
        {
            add { PostSyncHandler += value; }
            remove { PostSyncHandler -= value; }
        }
        public event EventHandler<DevInfoArgs> PostTPDO_Callback
        {
            add { PostTPDOHandler += value; }
            remove { PostTPDOHandler -= value; }
        }
        public event EventHandler<DevInfoArgs> NodeGuardError_Callback
        {
            add { NodeGuardFailed += value; }
            remove { NodeGuardFailed -= value; }
        }
        public event EventHandler<DevInfoArgs> StoreODSubIndex_Callback
        {
            add { ConfigSaveRequested += value; }
            remove { ConfigSaveRequested -= value; }
        }
        #endregion

        #region SDO helper funcions
        /// <summary>
        /// reset all SDO lines
        /// </summary>
        /// <param name="device"></param>
        private void resetSDO(CanOpenDev device)
        {
            for (byte i = 0; i < SDO_MAX_SIMULTANEOUS_TRANSFERS; i++)
                resetSDOline(device, i);
        }

        #endregion
    }
}

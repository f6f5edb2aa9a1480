/*
 * Implements the communication side of a CANopen device. canDispatch routes each received frame by
 * its function code to the SYNC, emergency, PDO, SDO, node-guard or NMT handler, but only while
 * the matching flag in ComState is on. setState drives the NMT states, and
 * switchCommunicationState turns those flags on and off, starting or stopping PDO, heartbeat and
 * node-guard handling as it goes. Received PDOs are unpacked bit by bit into object dictionary
 * entries, and remote requests for transmit PDOs are answered from stored or freshly built
 * messages. System.Timers timers drive heartbeats, guarding and PDO events, and callbacks hooked
 * onto object dictionary subentries restart them when their parameters change; defining DEBUG here
 * keeps every Debug.WriteLine in this file active.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Diagnostics;


namespace CanOpen
{
    public partial class CanOpenDev
    {
        #region PDOEventTimerHandler

        /// <summary>
        /// Shared Elapsed handler for the TPDO event timers. It finds which PDO fired by comparing
        /// the sender with each entry's event_timer, then passes that list position on as the PDO
        /// number. A sender not found in PDOStatusList is ignored.
        /// </summary>
        private void PDOEvent_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            for (int i = 0; i < PDOStatusList.Count; i++)
            {
                if (PDOStatusList[i].event_timer != null &&
                    PDOStatusList[i].event_timer.Equals(sender))
                {
                    // Stops at the first match, so a timer object held by two entries only ever
                    // alarms the lower-numbered PDO.
                    PDOEventTimerAlarm(this, (UInt32)i);
                    break;
                }
            }
        }
        #endregion

        #region MacrosCanOpen

        /// <summary>
        /// Sends a PDO through the driver and keeps a copy as that PDO's last_message. proceedPDO
        /// resends the stored copy as-is for a remote request on an RTR-synchronous TPDO whose bit
        /// 0 of transmit_type_parameter is set. pdoNum indexes PDOStatusList directly, so it must
        /// be below its count or ElementAt throws.
        /// </summary>
        static void sendPdo(CanOpenDev device, UInt32 pdoNum, CanMsg pdoMSG)
        {
            // Stored as a separate message so that later changes the caller makes to pdoMSG do not
            // alter what is resent.
            device.PDOStatusList.ElementAt((int)pdoNum).last_message = CanOpenDev.MsgDeepCopy(pdoMSG);
            Debug.WriteLine("sendPDO cobId : {0:X}", pdoMSG.ID);
            Debug.WriteLine("Nb octets  : {0:X}", pdoMSG.MsgLen);
            device.driver.SendMsg(pdoMSG);
        }

        /// <summary>
        /// Builds a new CanMsg carrying the same ID, length, type and data bytes as sourceMsg.
        /// </summary>
        static CanMsg MsgDeepCopy(CanMsg sourceMsg)
        {
            CanMsg newMsg = new CanMsg();

            // Copies the whole Data array into the fresh message's array starting at position 0,
            // so the new Data must be at least as long as the source's or CopyTo throws.
            sourceMsg.Data.CopyTo(newMsg.Data, 0);
            newMsg.ID = sourceMsg.ID;
            newMsg.MsgLen = sourceMsg.MsgLen;
            newMsg.MsgType = sourceMsg.MsgType;

            return newMsg;
        }

        #endregion

        #region PDO CanOpenDev helper functions

        /// <summary>
        /// Copies NbBits bits from a source bit position to a destination bit position, in chunks
        /// that never cross a byte boundary in either array. Bit indices count from the least
        /// significant bit and must lie in 0 to 7. Destination bits outside the copied range are
        /// kept. A nonzero BigEndian flag makes that array's byte index step down instead of up at
        /// each byte boundary; the byte arithmetic wraps, so adding (byte)(-1) subtracts one. An
        /// NbBits of 0 copies nothing.
        /// </summary>
        void CopyBits(Byte  NbBits, Byte[] SrcByteArray, Byte SrcByteIndex ,Byte SrcBitIndex  ,Byte SrcBigEndian ,Byte[] DestByteArray ,Byte DestByteIndex ,Byte DestBitIndex ,Byte DestBigEndian  )
        {
            while(NbBits > 0)
            {
                // A positive difference means the source bits must move left to line up with the
                // destination position; a negative one means they move right.
                SByte iBitDiff = (SByte) (DestBitIndex - SrcBitIndex);
                Byte ucSource =  iBitDiff > 0 ? (Byte)(SrcByteArray[SrcByteIndex] << iBitDiff) : (Byte)(SrcByteArray[SrcByteIndex] >> -iBitDiff);
                // The chunk is limited by whichever byte has fewer bits left past its position:
                // the destination byte when shifting left, otherwise the source byte. The two are
                // equal when the difference is 0.
                Byte ucFreeBitsSrc = (iBitDiff > 0) ? (byte)(8 - DestBitIndex) : (byte)(8 - SrcBitIndex);
                // Example: 12 bits from source byte 0 bit 4 to destination bit 0 take three 4-bit
                // chunks. First, source byte 0's high nibble goes to destination byte 0's low
                // nibble. Next, source byte 1's low nibble goes to destination byte 0's high
                // nibble. Last, source byte 1's high nibble goes to destination byte 1's low
                // nibble.
                Byte ucMaxBitsToCopy = (ucFreeBitsSrc > NbBits) ? NbBits : ucFreeBitsSrc;
                // The mask has ones everywhere except the chunk's destination bits. The left part
                // sets the bits from DestBitIndex plus the chunk size upward, the right part sets
                // the DestBitIndex bits below, and the byte cast drops any overflow. DestBitIndex
                // 4 with a 4-bit chunk gives 0x0F; DestBitIndex 0 with 4 bits gives 0xF0.
                Byte ucMask = (byte)(255 << DestBitIndex + ucMaxBitsToCopy | 255 >> (8- DestBitIndex));
                Byte ucDest = (byte)(ucSource & ~ucMask);

                // Clears the chunk's destination bits first, then ORs in the aligned source bits,
                // which the inverted mask already limited to that range.
                DestByteArray[DestByteIndex] &= ucMask;
                DestByteArray[DestByteIndex] |= ucDest;
                // Chunk sizes keep each bit index at 8 or less after the addition, so resetting to
                // 0 on passing 7 loses no bits.
                if((SrcBitIndex += ucMaxBitsToCopy) > 7 )
                    {
                    SrcBitIndex = 0; SrcByteIndex += (byte)( SrcBigEndian > 0 ? -1 : 1);
                    }
                if((DestBitIndex += ucMaxBitsToCopy) > 7) 
                    {DestBitIndex = 0; DestByteIndex += (byte)(DestBigEndian> 0 ? -1 : 1);}
                // Each chunk is at least one bit, so the loop always ends once every bit is
                // copied.
                NbBits -= ucMaxBitsToCopy;
            }
        }

        /// <summary>
        /// Runs when PDO communication is switched on. For each TPDO communication entry in the
        /// configured range that exists and has at least 6 subentries, it hooks
        /// TPDO_Communication_Parameter_Callback onto subentries 2, 3 and 5. It then calls
        /// sendPDOevent once with PDO 0. A quickIndexFirst of 0 skips the loop.
        /// </summary>
        void PDOInit(CanOpenDev device)
        {
            // pdoIndex walks object dictionary keys from Indexes.PDO_TRS while index walks the
            // quick-index range, both stepping by one, so the loop runs lastIndex minus first plus
            // one times.
            UInt16 pdoIndex = (UInt16)Indexes.PDO_TRS;
            UInt16 index = device.quickIndexFirst.PDO_TRS;
            UInt16 lastIndex = device.quickIndexLast.PDO_TRS;
            if (index > 0)
                while (index <= lastIndex)
                {
                    if (device.ObjectDictionary.ContainsKey(pdoIndex))
                    {
                        List<ODSubEntry> e = device.ObjectDictionary[pdoIndex].SubEntry;
                        // Entries with fewer than 6 subentries are skipped because subentry 5 must
                        // exist. Checking subentry 2 for the callback keeps repeated calls from
                        // adding it a second time.
                        if (e.Count >= 6 && !e[2].Callbacks.Contains(TPDO_Communication_Parameter_Callback))
                        { e[2].Callbacks.Add(TPDO_Communication_Parameter_Callback);
                            e[3].Callbacks.Add(TPDO_Communication_Parameter_Callback);
                            e[5].Callbacks.Add(TPDO_Communication_Parameter_Callback);
                        }
                    }
                    pdoIndex++;
                    index++;
                }
            // Called even when no TPDOs are configured.
            sendPDOevent(device, 0);
        }

        /// <summary>
        /// Called after a TPDO communication subentry changes, and only acts while PDO
        /// communication is on. Subindexes 2, 3 and 5 hold the CANopen transmission type, inhibit
        /// time and event timer. A change to any of them stops the PDO's timers, clears its
        /// transmit_type_parameter and lets PDOEventTimerAlarm send it at once. Other subindexes
        /// are ignored, and every path returns 0.
        /// </summary>
        UInt32 TPDO_Communication_Parameter_Callback(CanOpenDev device, UInt16 OD_entry, Byte bSubindex)
        {

            if( device.ComState.csPDO == 0x01) {
                switch (bSubindex){
                
                    case 0x02:
                    case 0x03:
                    case 0x05:
                        
                        UInt16 firstIndex_pdo = device.quickIndexFirst.PDO_TRS;
                        // The PDO number is the entry's distance from the first TPDO entry, cut to
                        // a byte; entry 0x1802 with a first entry of 0x1800 gives PDO 2, which
                        // indexes PDOStatusList.
                        Byte offset = (byte)(OD_entry - firstIndex_pdo);
                        if(device.PDOStatusList[offset].event_timer != null){
                            device.PDOStatusList[offset].event_timer.Stop();
                        }
                        if (device.PDOStatusList[offset].inhibit_timer != null) {
                            device.PDOStatusList[offset].inhibit_timer.Stop();
                        }
                        device.PDOStatusList[offset].transmit_type_parameter = 0;
                        PDOEventTimerAlarm(device, (uint)offset);
                        break;
                    default:
                        break;
                }
            }
            return 0;
        }

        /// <summary>
        /// Clears the ID of the PDO's stored last_message, then hands the PDO number to
        /// sendOnePDOevent. The event-timer handler, the parameter callback and event-driven remote
        /// requests all route through here.
        /// </summary>
        void PDOEventTimerAlarm(CanOpenDev device, UInt32 pdoNum)
        {
            device.PDOStatusList[(int)pdoNum].last_message.ID = 0;
            sendOnePDOevent(device,(byte)pdoNum);
        }

        /// <summary>
        /// On inhibit-time expiry, clears bit 0 of the PDO's transmit_type_parameter and hands the
        /// PDO number to sendOnePDOevent.
        /// </summary>
        void PDOInhibitTimerAlarm(CanOpenDev device, UInt32 pdoNum)
        {
            // ~1 is 0xFFFFFFFE and BitConverter uses machine byte order, so on a little-endian
            // machine byte 0 is 0xFE and the AND clears only bit 0.
            device.PDOStatusList[(int)pdoNum].transmit_type_parameter &= BitConverter.GetBytes(~1)[0];
            sendOnePDOevent(device, (Byte)pdoNum);
        }

        /// Returns 0 on success, 0xFF on error
        /// A Pointer to  CAN message to be processed
        Byte proceedPDO(CanOpenDev device, CanMsg canMsg)
        { 
            Byte offset;//offset to PDO struct
            Byte numMapped; //number of mapped variables for pdo
            Byte i;
            UInt32 map;
            
            Byte transmit_type;
            Byte err;
            UInt32 cobID;
            // Two small state machines share currentState. For data frames, state2 searches the
            // RPDO communication entries for the frame's COB-ID and state4 unpacks its mapped
            // variables. For remote requests, state1 searches the TPDO entries, state4 checks the
            // transmission type and state5 builds and sends the PDO. offset counts the PDO number
            // in step with nextIndex.
            StateMachine currentState = StateMachine.state2;
            offset = 0;
            Byte pbOffsetBit;

            UInt16 nextIndex;
            UInt16 lastIndex;
            UInt64 event_timer;

            Debug.WriteLine("proceedPDO, cobID : {0:X}", canMsg.ID & 0x07FF);
            pbOffsetBit = 0;
            offset = 0;
            numMapped = 0;

            // Any frame that is not a remote request is treated as RPDO data.
            if(canMsg.MsgType != MsgTypes.MSGTYPE_RTR) {
                
                nextIndex = device.quickIndexFirst.PDO_RCV;
                lastIndex = device.quickIndexLast.PDO_RCV;

                if(nextIndex > 0)
                    while(nextIndex <= lastIndex)
                    {
                        // A match leaves nextIndex unchanged, so the loop condition still holds
                        // and the next pass runs state4 for the same PDO. Without a match the
                        // search walks past lastIndex and the method returns 0.
                        switch(currentState)
                        {
                            case StateMachine.state2: // Check if CobId matches one of RPDO
                                // Subentry 1 must equal the frame ID exactly, so any extra bits
                                // set in the stored COB-ID prevent a match.
                                cobID =   Convert.ToUInt32(device.ObjectDictionary[nextIndex].SubEntry[1].Value);
                                if(cobID == canMsg.ID)
                                {
                                        currentState = StateMachine.state4;
                                        Debug.WriteLine("cobId found at index {0:X}", 0x1400 + offset);
                                }
                                else
                                {
                                    offset = (byte)(offset + 1);
                                    nextIndex = (UInt16)(nextIndex + 1);
                                    currentState = StateMachine.state2;
                                }
                                break;
                            case StateMachine.state4: // Check the Mapped Variables of the RPDO
                                nextIndex = device.quickIndexFirst.PDO_RCV_MAP;
                                lastIndex = device.quickIndexLast.PDO_RCV_MAP;
                                // The mapping entry sits at the same offset from the first RPDO
                                // mapping entry as the communication entry did from the first RPDO
                                // entry, so both ranges must list PDOs in the same order. Subentry
                                // 0 holds the number of mapped objects, and subentries 1 onward
                                // hold one mapping each.
                                numMapped = Convert.ToByte( device.ObjectDictionary[(UInt16) (nextIndex + offset)].SubEntry[0].Value);
                                pbOffsetBit = 0;
                                for(i = 0; i < numMapped; i++)
                                {
                                    Byte[] reply = new byte[8];
    
                                    Byte SizeInBit=0;
                                    uint dataSize = 0; 
                                    
                                    // A mapping value packs the target index in bits 31 to 16, its
                                    // subindex in bits 15 to 8 and its length in bits in bits 7 to
                                    // 0; 0x60000108 maps 8 bits to index 0x6000 subindex 1.
                                    map = Convert.ToUInt32(device.ObjectDictionary[(UInt16) (nextIndex + offset)].SubEntry[i + 1].Value);

                                    // check if its mapped or not
                                    if(map == 0)
                                    {
                                        
                                        Debug.WriteLine("Couldn't get mapping parameter : {0:X}",(i+1));
                                        // A zero mapping aborts the frame with 0xFF. Variables
                                        // already written for earlier mappings stay written, and
                                        // no RPDO event timer is started.
                                        return 0xFF;
                                    }
                                    // The next test skips a mapping of zero length, or one that
                                    // would run past the frame's MsgLen times 8 data bits, without
                                    // advancing pbOffsetBit. With MsgLen 2, a 16-bit mapping at
                                    // bit offset 8 is skipped because 24 exceeds 16.
                                    SizeInBit = (byte)(map & 0xFF);
                                    
                                    // Forbid mapping of nothing
                                    if( SizeInBit > 0 && ( pbOffsetBit + SizeInBit <= canMsg.MsgLen << 3))
                                    {
                                        // Copies the mapped bits, least significant first, from
                                        // the frame's current bit offset into the start of a
                                        // zeroed 8-byte buffer, so the value arrives right-aligned
                                        // and little-endian.
                                        CopyBits(SizeInBit, canMsg.Data, (byte)(pbOffsetBit >> 3), (byte)(pbOffsetBit % 8), 0, reply, 0, 0, 0);
                                        // Rounds the bit length up to whole bytes: 1 to 8 bits
                                        // give 1 byte, 9 to 16 give 2, and 32 gives 4.
                                        dataSize = (uint)(1 + ((SizeInBit - 1) >> 3));

                                        // A write refused by SetODEntry aborts the rest of the
                                        // frame with 0xFF, leaving earlier mappings applied.
                                        if (SetODEntry(device, (ushort)(map >> 16), (byte)((map >> 8) & 0xFF), reply, dataSize, false) != AbortCodes.OD_SUCCESSFUL)
                                        {
                                            Debug.WriteLine("Error Accessing to the mapped var: {0:X}", (i + 1));
                                            Debug.WriteLine("Mapped at index: {0:X}",map >> 16);
                                            Debug.WriteLine("Subindex: {0:X}", (map >> 8) & 0xFF);
                                            return 0xFF;

                                        }
                                        Debug.WriteLine("Variable updated by PDO cobid : {0:X}", canMsg.ID);
                                        Debug.WriteLine("Mapped at index: {0:X}", map >> 16);
                                        Debug.WriteLine("Subindex: {0:X}", (int)(map >> 8) & 0xFF );
                                        // Mappings are packed back to back in the frame, so each
                                        // one starts where the previous one ended.
                                        pbOffsetBit = (byte)(pbOffsetBit + SizeInBit);
                                    }
                                }

                        while (device.RxPDO_EventTimers.Count <= offset) device.RxPDO_EventTimers.Add(null);
                        if(device.RxPDO_EventTimers.Count > 0){
                           // Subentry 5 of the RPDO communication entry is its event time in
                           // milliseconds; Convert.ToUInt16 throws for a stored value above 65535.
                           // A zero time leaves any existing timer for this RPDO as it is.
                           event_timer = Convert.ToUInt16(device.ObjectDictionary[(UInt16)(device.quickIndexFirst.PDO_RCV + offset)].SubEntry[5].Value) ;
                           
                           if(event_timer != 0)
                           {
                                // Each RPDO's timer is created and hooked to
                                // RxPDO_EventTimers_Elapsed only once, so repeated frames do not
                                // add duplicate handlers. The list was padded with nulls just
                                // before, so offset is a valid position.
                                if(device.RxPDO_EventTimers[offset] == null){
                                    device.RxPDO_EventTimers[offset] = new Timer();
                                    device.RxPDO_EventTimers[offset].Elapsed += RxPDO_EventTimers_Elapsed;
                                }

                                device.RxPDO_EventTimers[offset].Interval = event_timer;
                                // A one-shot timer that every matching frame sets up and starts
                                // again, so RxPDO_EventTimers_Elapsed runs once the event time has
                                // passed after a frame.
                                device.RxPDO_EventTimers[offset].AutoReset = false;
                                device.RxPDO_EventTimers[offset].Start();
                            }
                        }
                        // Returns 0 after one matched RPDO, even when some mappings were skipped
                        // for length.
                        return 0;
                    }
                }
            }
            else if(canMsg.MsgType == MsgTypes.MSGTYPE_RTR)
            {
                // Remote request path: answers for a TPDO whose COB-ID equals the request ID. As
                // in the RPDO search, no match ends the loop and the method returns 0.
                Debug.WriteLine("Receive a PDO request cobId : {0:X}", canMsg.ID);
                currentState = StateMachine.state1;
                nextIndex = device.quickIndexFirst.PDO_TRS;
                lastIndex = device.quickIndexLast.PDO_TRS;
                
                if(nextIndex > 0) // PDO configured
                    while(nextIndex <= lastIndex)
                    {
                        switch(currentState)    
                        {
                        case StateMachine.state1:// Check if CobId matches one of TPDO
                            cobID = Convert.ToUInt32(device.ObjectDictionary[nextIndex].SubEntry[1].Value);
                            if(cobID == canMsg.ID)
                            {
                                currentState = StateMachine.state4;
                            }
                            else
                            {
                                offset = (byte) (offset +  1);
                                nextIndex = (UInt16) (nextIndex +  1);
                                currentState = StateMachine.state1;
                            }
                        break;
                        case StateMachine.state4: // Check the transmission type of the TPDO
                            // The TPDO's subentry 2 holds its transmission type, which decides how
                            // a remote request is answered.
                            transmit_type =  Convert.ToByte( device.ObjectDictionary[nextIndex].SubEntry[2].Value);
                            if(transmit_type == (byte)TransmissionType.TRANS_RTR){
                                currentState = StateMachine.state5;
                            }
                            else if(transmit_type == (byte)TransmissionType.TRANS_RTR_SYNC)
                            {
                            
                                // When bit 0 of transmit_type_parameter is set, the stored
                                // last_message is resent unchanged without rebuilding. When it is
                                // clear, control falls through to building a fresh PDO in state5.
                                if((device.PDOStatusList[offset].transmit_type_parameter & 0x1) > 0){
                                    device.driver.SendMsg(device.PDOStatusList[offset].last_message);
                                    return 0;
                                }
                                else{
                                    Debug.WriteLine("Not ready RTR_SYNC TPDO send current data : {0:X}", canMsg.ID);
                                    currentState = StateMachine.state5;
                                }
                             }   
                            else if(transmit_type == (byte)TransmissionType.TRANS_EVENT_PROFILE || transmit_type == (byte)TransmissionType.TRANS_EVENT_SPECIFIC)
                            {
                                //Stop the timers
                  
                                if (device.PDOStatusList[offset].event_timer != null)device.PDOStatusList[offset].event_timer.Stop();
                                if (device.PDOStatusList[offset].inhibit_timer != null)device.PDOStatusList[offset].inhibit_timer.Stop();

                                // Both timers were stopped above; clearing bit 0 and calling
                                // PDOEventTimerAlarm answers an event-driven PDO's request the
                                // same way as an event expiry.
                                device.PDOStatusList[offset].transmit_type_parameter &= BitConverter.GetBytes(~1)[0];

                                PDOEventTimerAlarm(device, offset);
                                return 0;
                            }
                            else
                            {
                                Debug.WriteLine("PDO is not to send on request : {0:X}", canMsg.ID);
                                // Transmission types not listed here do not answer remote requests
                                // and give 0xFF.
                                return 0xFF;
                            }
                        break;
                        case StateMachine.state5: // RTR allowed
                        {
                            CanMsg tPdo = new CanMsg();
                            // buildPDO fills tPdo for this PDO number, and a nonzero result means
                            // it could not be built. The message goes straight to the driver, so
                            // last_message is not updated.
                            err = buildPDO(device, offset, tPdo);
                            if(err > 0)
                            {
                                Debug.WriteLine("Couldn't build TPDO number : {0:X}", offset);
                                return 0xFF;
                            }
                            device.driver.SendMsg(tPdo);
                        }
                        return 0;
                        }    
                    }
            }
            // Reached when no PDO's COB-ID matched the frame, or when the searched range is not
            // configured.
            return 0;
        }

        /// <summary>
        /// Reports an expired RPDO event time through RxPDOEventTimerHandler. The arguments carry
        /// this device and NodeID 0, not which RPDO timed out.
        /// </summary>
        void RxPDO_EventTimers_Elapsed(object sender, ElapsedEventArgs e)
        {
            Debug.WriteLine("RxPDO_EventTimers_Elapsed");
            if (RxPDOEventTimerHandler!=null)
            {
                RxPDOEventTimerHandler(this, new DevInfoArgs { dev = this, NodeID = 0 });
            }
        }

        /// <summary>
        /// Runs when PDO communication is switched off. For each TPDO in the configured range, it
        /// stops both timers and clears transmit_type_parameter and the stored message ID. i counts
        /// list positions alongside index, so PDOStatusList needs an entry for every TPDO in the
        /// range.
        /// </summary>
        void PDOStop(CanOpenDev device)
        {
            Byte i = 0;
            ushort index = device.quickIndexFirst.PDO_TRS;
            ushort lastIndex = device.quickIndexLast.PDO_TRS;
            if(index > 0)
            {
                while (index <= lastIndex)
                {
                    if (device.PDOStatusList[i].event_timer != null) device.PDOStatusList[i].event_timer.Stop();
                    if (device.PDOStatusList[i].inhibit_timer != null) device.PDOStatusList[i].inhibit_timer.Stop();
                    device.PDOStatusList[i].transmit_type_parameter = 0;
                    device.PDOStatusList[i].last_message.ID = 0;
                    i += 1;
                    index += 1;
                }
            }
        }

        #endregion

        /// <summary>
        /// Moves the device to newState, switching on the services that state allows. Returns the
        /// resulting state as a byte, or 0xFF when the move is refused. Asking for the current
        /// state changes nothing and only returns it.
        /// </summary>
        byte setState(CanOpenDev device, NodeState newState)
        {
            if (newState != device.State)
            {

                CommunicationState comState;
                switch (newState)
                {
                    // Initialisation turns on only the boot-up flag and raises
                    // InitialisationEntered, then continues straight into Pre_operational, so the
                    // device never rests in Initialisation.
                    case NodeState.Initialisation:
                        comState = new CommunicationState
                            {
                                csBoot_Up = 0x01,
                                csSDO = 0x00,
                                csEmergency = 0x00,
                                csSYNC = 0x00,
                                csLifeGuard = 0x00,
                                csPDO = 0x00,
                                csLSS = 0x00
                            };

                        device.State = NodeState.Initialisation;
                        switchCommunicationState(device, comState);
                        if (InitialisationEntered != null)
                        {
                            InitialisationEntered(this, new DevInfoArgs { dev = device });
                        }
                        // Moving the boot-up flag from 1 to 0 in this nested call makes
                        // switchCommunicationState send the boot-up message.
                        setState(device, NodeState.Pre_operational);
                        break;
                    case NodeState.Pre_operational:
                        // Pre-operational enables SDO, emergency, SYNC, life guarding and LSS, but
                        // not PDOs.
                        comState = new CommunicationState
                        {
                            csBoot_Up = 0x00,
                            csSDO = 0x01,
                            csEmergency = 0x01,
                            csSYNC = 0x01,
                            csLifeGuard = 0x01,
                            csPDO = 0x00,
                            csLSS = 0x01
                        };
                        device.State = NodeState.Pre_operational;
                        switchCommunicationState(device, comState);

                        if (PreOperationalEntered != null)
                        {
                            PreOperationalEntered(this, new DevInfoArgs { dev = device });
                        }

                        // A device that is not a slave sends NMT_Reset_Node through
                        // MasterSendNMTstateChange with 0 as the node argument, then moves itself
                        // on to Operational.
                        if (!device.iam_a_slave)
                        {
                            MasterSendNMTstateChange(device, 0, NMT_Reset_Node);
                            setState(device, NodeState.Operational);
                        }
                        break;
                    case NodeState.Operational:

                        // Operational and Stopped are refused from Initialisation with 0xFF; the
                        // Initialisation case passes through Pre_operational first, so it never
                        // hits this check.
                        if (device.State == NodeState.Initialisation)
                            return 0xFF;

                        comState = new CommunicationState
                        {
                            csBoot_Up = 0x00,
                            csSDO = 0x01,
                            csEmergency = 0x01,
                            csSYNC = 0x01,
                            csLifeGuard = 0x01,
                            csPDO = 0x01,
                            csLSS = 0x00
                        };

                        // Compared with pre-operational, Operational adds PDOs and drops LSS.
                        device.State = NodeState.Operational;
                        newState = NodeState.Operational;
                        switchCommunicationState(device, comState);
                        if (OperationalEntered != null)
                        {
                            OperationalEntered(this, new DevInfoArgs { dev = device });
                        }
                        break;
                    case NodeState.Stopped:
                        if (device.State == NodeState.Initialisation)
                            return 0xFF;

                        // Stopped keeps only life guarding and LSS.
                        comState = new CommunicationState
                        {
                            csBoot_Up = 0x00,
                            csSDO = 0x00,
                            csEmergency = 0x00,
                            csSYNC = 0x00,
                            csLifeGuard = 0x01,
                            csPDO = 0x00,
                            csLSS = 0x01
                        };

                        device.State = NodeState.Stopped;
                        newState = NodeState.Stopped;
                        switchCommunicationState(device, comState);
                        if (StoppedEntered != null)
                        {
                            StoppedEntered(this, new DevInfoArgs { dev = device });
                        }
                        break;
                    default:
                        // Any other requested state returns 0xFF and changes nothing.
                        return 0xFF;
                }
            }

            // Reflects the state after any change, including changes made by nested setState
            // calls.
            return (Byte)device.State;
        }


        /// <summary>
        /// Compares each service flag with the wanted one. Only for flags that differ does it store
        /// the new value and start or stop that service, so unchanged services keep running
        /// untouched. The order is SDO, SYNC, life guarding, emergency, PDO and boot-up last, so
        /// the boot-up message goes out after the other services have been switched.
        /// </summary>
        void switchCommunicationState(CanOpenDev device, CommunicationState newCommunicationState)
        {
            if (device.ComState.csSDO != newCommunicationState.csSDO)
            {
                // Turning SDO on does nothing beyond a debug line; turning it off calls resetSDO.
                device.ComState.csSDO = newCommunicationState.csSDO;
                if (newCommunicationState.csSDO == 1)
                    Debug.WriteLine("Function None()");
                else
                    resetSDO(device);
            }

            if (device.ComState.csSYNC != newCommunicationState.csSYNC)
            {
                device.ComState.csSYNC = newCommunicationState.csSYNC;
                if (newCommunicationState.csSYNC == 1)
                    startSYNC(device);
                else
                    stopSYNC(device);
            }

            if (device.ComState.csLifeGuard != newCommunicationState.csLifeGuard)
            {
                device.ComState.csLifeGuard = newCommunicationState.csLifeGuard;
                if (newCommunicationState.csLifeGuard == 1)
                    lifeGuardInit(device);
                else
                    lifeGuardStop(device);
            }
            if (device.ComState.csEmergency != newCommunicationState.csEmergency)
            {
                device.ComState.csEmergency = newCommunicationState.csEmergency;
                if (newCommunicationState.csEmergency == 1)
                    emergencyInit(device);
                else
                    emergencyStop(device);
            }

            if (device.ComState.csPDO != newCommunicationState.csPDO)
            {
                // The flag is stored before PDOInit or PDOStop runs;
                // TPDO_Communication_Parameter_Callback checks this flag and acts only while it is
                // 1.
                device.ComState.csPDO = newCommunicationState.csPDO;
                if (newCommunicationState.csPDO == 1)
                    PDOInit(device);
                else
                    PDOStop(device);
            }

            if (device.ComState.csBoot_Up != newCommunicationState.csBoot_Up)
            {
                // Boot-up is sent when the flag goes from 1 to 0, which setState causes when
                // leaving Initialisation; turning it on only logs a debug line.
                device.ComState.csBoot_Up = newCommunicationState.csBoot_Up;
                if (newCommunicationState.csBoot_Up == 1)
                    Debug.WriteLine("Function None()");
                else
                    slaveSendBootUp(device);
            }
        }

        /// <summary>
        /// Hands a received frame to the handler for its function code, but only while the matching
        /// service flag in ComState is on. Frames for switched-off services, and function codes
        /// with no case here, are dropped.
        /// </summary>
        void canDispatch(CanOpenDev device, CanMsg msg)
        {
            // The ID is cut to 16 bits. Shifting a standard 11-bit identifier right by 7 keeps its
            // 4-bit function code, so 0x181 gives 3 and 0x605 gives 12.
            ushort cobId = (ushort)msg.ID;
            switch (cobId >> 7) // functional part of ID
            {
                case SYNC: // remaining id:  FUNCTION_NMT, FUNCTION_SYNC, FUNCTION_EMCY, FUNCTION_SDOTX, FUNCTION_SDORX);
                    // Within the function code shared by SYNC and emergency, exactly 0x080 is the
                    // SYNC message; every other ID, such as 0x085, is handled as an emergency.
                    if (cobId == 0x080)
                    {
                        if (device.ComState.csSYNC == 1)
                            proceedSYNC(device);
                    }
                    else
                    {
                        if (device.ComState.csEmergency == 1)
                            proceedEMCY(device, msg);
                    }
                    break;
                
                case PDO1tx: // FUNCTION_RPDO :
                case PDO1rx:// FUNCTION_RPDO|0x01 :
                case PDO2tx:// FUNCTION_RPDO|0x02 :
                case PDO2rx:// FUNCTION_RPDO|0x03 :

                case PDO3tx:// FUNCTION_RPDO|0x04 :
                case PDO3rx:// FUNCTION_RPDO|0x05 :
                case PDO4tx:// FUNCTION_RPDO|0x06 :
                case PDO4rx:// FUNCTION_RPDO|0x07 :
                    // All eight PDO function codes go to proceedPDO, which tells receive data from
                    // remote requests by the message type.
                    if (device.ComState.csPDO == 1)
                        proceedPDO(device, msg);

                    break;
                case SDOtx: // FUNCTION_SDOTX :
                case SDOrx: // FUNCTION_SDORX :
                    if (device.ComState.csSDO == 1)
                        proceedSDO(device, msg);

                    break;
                case NODE_GUARD: // FUNCTION_NODE_GUARD 
                    if (device.ComState.csLifeGuard == 1)
                        proceedNODE_GUARD(device, msg);

                    break;
                // NMT commands are obeyed only when this device acts as a slave.
                case NMT: // if our device is supposed to be a slave
                    if(device.iam_a_slave)
                        proceedNMTstateChange(device, msg);
                    break;
            }
        }

        /// <summary>
        /// Moves the device's default COB-IDs to a new node ID. The SDO server entries, the first
        /// four RPDOs and TPDOs, and the emergency ID are rewritten only where they still equal the
        /// default for the current NodeID, or unconditionally when NodeID is 0xFF, so custom
        /// COB-IDs survive. IDs outside 1 to NMT_MAX_NODE_ID minus 1 are only logged, and nothing
        /// changes.
        /// </summary>
        void setNodeId(CanOpenDev device, byte nodeId)
        {
            UInt16 _index;
            {
                _index = device.quickIndexFirst.SDO_SVR;
                if (nodeId <= 0 || nodeId > NMT_MAX_NODE_ID - 1)
                {
                    Debug.WriteLine("Invalid NodeID {0:X}", nodeId);
                }
                else
                {
                // Example: with NodeID 5 and a new ID of 0x10, SDO subentry 1 at 0x605 becomes
                // 0x610 and subentry 2 at 0x585 becomes 0x590, while a subentry holding 0x700 is
                // left alone. This SDO step is skipped when no SDO server is configured, but the
                // PDO and emergency updates still run.
                if (_index > 0)
                {
                    // update client/server configured sdo to the given node id
                    if ((Convert.ToUInt32(device.ObjectDictionary[_index].SubEntry[1].Value) ==
                        (0x600 + device.NodeID)) || device.NodeID == 0xFF)
                    {
                        device.ObjectDictionary[_index].SubEntry[1].Value = 0x600u + nodeId;
                    }
                    if ((Convert.ToUInt32(device.ObjectDictionary[_index].SubEntry[2].Value) ==
                         (0x580 + device.NodeID)) || device.NodeID == 0xFF)
                    {
                        device.ObjectDictionary[_index].SubEntry[2].Value = 0x580u + nodeId;

                    }
                }

                    // update rx/tx-pdos's cob-ids to the given node id
                    Byte offset_pdo_cobid = 0;
                    _index = device.quickIndexFirst.PDO_RCV;
                    UInt16 _index_last = device.quickIndexLast.PDO_RCV;
                    // Default RPDO COB-ID bases, in PDO order. The loop stops after four entries
                    // because only four bases exist, so any further RPDOs keep their COB-IDs.
                    uint[] pdo_function_codes = new uint[] {0x200, 0x300, 0x400, 0x500};
                    if (_index > 0)
                        while (_index <= _index_last && offset_pdo_cobid < 4)
                        {

                            //read out current cob_id configurations of rpdo and set them
                            //to old node id + offset or given cob id if DEFAULT_NODE_ID

                            if ((Convert.ToUInt32(device.ObjectDictionary[_index].SubEntry[1].Value) ==
                                 (pdo_function_codes[offset_pdo_cobid] + device.NodeID)) ||
                                device.NodeID == 0xFF)
                                device.ObjectDictionary[_index].SubEntry[1].Value =
                                    pdo_function_codes[offset_pdo_cobid] + nodeId;

                            offset_pdo_cobid += 1;
                            _index += 1;
                        }


                    _index = device.quickIndexFirst.PDO_TRS;
                    _index_last = device.quickIndexLast.PDO_TRS;
                    // TPDO bases, handled the same way as the RPDOs.
                    pdo_function_codes = new uint[] {0x180, 0x280, 0x380, 0x480};
                    offset_pdo_cobid = 0;
                    if (_index > 0)
                        while (_index <= _index_last && offset_pdo_cobid < 4)
                        {

                            //read out current cob_id configurations of tpdo and set them to old node id + offset or given cob id if DEFAULT_NODE_ID
                            if ((Convert.ToUInt32(device.ObjectDictionary[_index].SubEntry[1].Value) ==
                                 (pdo_function_codes[offset_pdo_cobid] + device.NodeID)) ||
                                device.NodeID == 0xFF)
                                device.ObjectDictionary[_index].SubEntry[1].Value =
                                    pdo_function_codes[offset_pdo_cobid] + nodeId;

                            offset_pdo_cobid += 1;
                            _index += 1;
                        }
                
                    // update emergency cob id if an offset of node id was used (custom messages could by accident match this one )

                    if (device.error_cobid == (device.NodeID + 0x80) ||
                        device.NodeID == 0xFF)
                        device.error_cobid = nodeId + 0x80u;
                    // The new ID is stored in pNodeID; NodeID itself is not assigned here.
                    device.pNodeID = nodeId;

                }
                
            }
        }

        /// <summary>
        /// Life guarding covers both heartbeat and node guarding, each started independently.
        /// </summary>
        void lifeGuardInit(CanOpenDev device)
        {
            heartbeatInit(device);
            nodeguardInit(device);
        }

        /// <summary>
        /// Hooks OnHeartbeatProducerUpdate onto subentry 0 of object 0x1017 once. It then starts a
        /// one-shot timer for each consumer entry with a nonzero time, and a repeating producer
        /// timer when ProducerHeartbeatTime is nonzero. ConsumerHeartbeatTimers must have at least
        /// ConsumerHeartbeatCount slots.
        /// </summary>
        void heartbeatInit(CanOpenDev device)
        {
            Byte i;
            List<ODSubEntry> e;
            if (device.ObjectDictionary.ContainsKey(0x1017))
            {
                e = device.ObjectDictionary[0x1017].SubEntry;
                if (e.Count >= 1 && !e[0].Callbacks.Contains(OnHeartbeatProducerUpdate))
                    { e[0].Callbacks.Add(OnHeartbeatProducerUpdate); }
            }
            device.toggle = false;

            //Start all the heartbeat consumer timers
            for (i = 0; i < device.ConsumerHeartbeatCount; i++)
            {
                // A consumer entry keeps the expected heartbeat time in milliseconds in its low 16
                // bits and the node ID in bits 23 to 16; 0x000503E8 watches node 5 with 1000 ms.
                UInt64 time = (UInt16)(device.ConsumerHeartbeatEntries[i] & 0xFFFF);
                if (time != 0)
                {
                    if (device.ConsumerHeartbeatTimers[i] == null) device.ConsumerHeartbeatTimers[i] = new Timer();
                    device.ConsumerHeartbeatTimers[i].Interval = time;
                    // Removing the handler before adding it keeps exactly one subscription,
                    // however often heartbeatInit runs on a reused timer.
                    device.ConsumerHeartbeatTimers[i].Elapsed -= ConsumerHeartbeatTimer_Elapsed;
                    device.ConsumerHeartbeatTimers[i].Elapsed += ConsumerHeartbeatTimer_Elapsed;
                    // One-shot: when it runs out, ConsumerHeartbeatAlarm marks that node lost, and
                    // the timer does not fire again until restarted.
                    device.ConsumerHeartbeatTimers[i].AutoReset = false;
                    device.ConsumerHeartbeatTimers[i].Start();
                }
            }
            //Start the heartbeat producer timer
            if (device.ProducerHeartbeatTime != 0)
            {
                UInt64 time = device.ProducerHeartbeatTime;
                if (ProducerHeartbeatTimer == null)
                {
                    // The producer handler is attached only when the timer is created, so reuse
                    // after heartbeatStop does not add a second handler.
                    ProducerHeartbeatTimer = new Timer();
                    ProducerHeartbeatTimer.Elapsed += ProducerHeartbeatTimer_Elapsed;
                }
                ProducerHeartbeatTimer.Interval  = time;
                // Repeats every ProducerHeartbeatTime milliseconds until stopped.
                ProducerHeartbeatTimer.AutoReset = true;
                ProducerHeartbeatTimer.Start();
            }

        }

        private void ProducerHeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ProducerHeartbeatAlarm(this);
        }

        /// <summary>
        /// Sends one heartbeat: a 1-byte standard frame whose ID is NodeID plus
        /// CS_PRODUCER_NMT_ERROR_CONTROL and whose data byte is the numeric NodeState. If the
        /// producer time has meanwhile become 0, it stops the timer instead of sending.
        /// </summary>
        void ProducerHeartbeatAlarm(CanOpenDev device)
        {
            if (device.ProducerHeartbeatTime != 0)
            {
                CanMsg m = new CanMsg();
                ushort id = (ushort)(device.NodeID + (ushort)CS_Commands.CS_PRODUCER_NMT_ERROR_CONTROL);

                m.ID = id;
                m.MsgLen = 1;
                m.MsgType = MsgTypes.MSGTYPE_STANDARD;
                m.Data[0] = (byte) device.State;
               
                Debug.WriteLine("Producing heartbeat: {0:X}", device.State);
                device.driver.SendMsg(m);
            }
            else
            {
                if (ProducerHeartbeatTimer != null)
                    ProducerHeartbeatTimer.Stop();
            }
        }

        /// <summary>
        /// Finds which consumer timer fired by comparing the sender with each slot, then raises the
        /// alarm for that slot number; an unknown sender is ignored.
        /// </summary>
        private void ConsumerHeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            for (int i = 0; i < ConsumerHeartbeatTimers.Count; i++)
            {
                if (ConsumerHeartbeatTimers[i] != null &&
                    ConsumerHeartbeatTimers[i].Equals(sender))
                {
                    ConsumerHeartbeatAlarm(this, (UInt32)i);
                    break;
                }
            }
        }

        /// <summary>
        /// id is the consumer slot number, not a node ID; the watched node comes from bits 23 to 16
        /// of that slot's entry. The timer is stopped, the node is marked Disconnected in NMTTable,
        /// and ConsumerHeartbeatFailed is raised with that node ID.
        /// </summary>
        void ConsumerHeartbeatAlarm(CanOpenDev device, UInt32 id)
        {
            byte nodeID = (byte)((device.ConsumerHeartbeatEntries[(int)id] &0xFF0000) >> 16);

            Debug.WriteLine("ConsumerHeartbeatAlarm");

            //Stop the timer
            device.ConsumerHeartbeatTimers[(int)id].Stop();
            device.NMTTable[nodeID] = NodeState.Disconnected;

            if (ConsumerHeartbeatFailed != null)
                ConsumerHeartbeatFailed(device, new DevInfoArgs { dev = device, NodeID = nodeID });
        }

        /// <summary>
        /// Runs when subentry 0 of 0x1017 changes. It reads the new producer time, stops every
        /// heartbeat timer including the consumers, and starts them all again with the current
        /// settings; a new time of 0 leaves the producer stopped. Returns 0.
        /// </summary>
        UInt32 OnHeartbeatProducerUpdate(CanOpenDev device, UInt16 index, Byte subindex)
        {
            device.ProducerHeartbeatTime = Convert.ToUInt32(device.ObjectDictionary[0x1017].SubEntry[0].Value);
            heartbeatStop(device);
            heartbeatInit(device);
            return 0;
        }

        /// <summary>
        /// Runs when the guard time (0x100C) or the life time factor (0x100D) changes. It reloads
        /// whichever of those objects exist and restarts node guarding with the new values. Returns
        /// 0.
        /// </summary>
        UInt32 OnNodeGuardUpdate(CanOpenDev device, UInt16 index, Byte subindex)
        {
            if (device.ObjectDictionary.ContainsKey(0x100C)) device.GuardTime = Convert.ToUInt16(device.ObjectDictionary[0x100C].SubEntry[0].Value);
            if (device.ObjectDictionary.ContainsKey(0x100D)) device.LifeTimeFactor = Convert.ToByte(device.ObjectDictionary[0x100D].SubEntry[0].Value);
            nodeguardStop(device);
            nodeguardInit(device);
            return 0;
        }


        /// <summary>
        /// Hooks OnNodeGuardUpdate onto 0x100C and 0x100D, once each. Only when both GuardTime and
        /// LifeTimeFactor are nonzero does it start a repeating timer every GuardTime milliseconds
        /// and load each known node's guard counter with LifeTimeFactor.
        /// </summary>
        void nodeguardInit(CanOpenDev device)
        {
            Byte index;
            List<ODSubEntry> e;
            if (device.ObjectDictionary.ContainsKey(0x100C))
            {
                e = device.ObjectDictionary[0x100C].SubEntry;
                if (e.Count >= 1 && !e[0].Callbacks.Contains(OnNodeGuardUpdate))
                    { e[0].Callbacks.Add(OnNodeGuardUpdate); }
            }
            if (device.ObjectDictionary.ContainsKey(0x100D))
            {
                e = device.ObjectDictionary[0x100D].SubEntry;
                if (e.Count >= 1 && !e[0].Callbacks.Contains(OnNodeGuardUpdate))
                    {e[0].Callbacks.Add(OnNodeGuardUpdate);}
            }
            if (device.GuardTime > 0 && device.LifeTimeFactor != 0)
            {
                ulong time = device.GuardTime;

                if (device.GuardTimeTimer == null)
                {
                    device.GuardTimeTimer = new Timer();
                    device.GuardTimeTimer.Elapsed += GuardTimeTimer_Elapsed;
                }
                device.GuardTimeTimer.Interval = time;
                device.GuardTimeTimer.AutoReset = true;
                device.GuardTimeTimer.Start();
                Debug.WriteLine("GuardTime: {0:X}", time);
                //enable timer for nodeguarding
                index = 0;
                // The do-while covers nodes 0 to NMT_MAX_NODE_ID minus 1, skipping nodes whose
                // state is still unknown as well as this device's own ID.
                do
                {
                    //ignore unknown nodes and device's id
                    if (device.NMTTable[index] != NodeState.Unknown_state && index != device.NodeID)
                    {
                        device.nodeGuardStatus[index] = device.LifeTimeFactor;
                    }

                    index += 1;
                } while (index != NMT_MAX_NODE_ID);
                Debug.WriteLine("Timer for node-guarding started");
            }
        }

        private void GuardTimeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GuardTimeAlarm(this, 0);
        }

        /// <summary>
        /// Runs once per guard period for every known node except this one. A counter already at
        /// zero or below raises NodeGuardFailed and marks the node Disconnected; then the counter
        /// drops by one and a node-guard request goes to that node. With LifeTimeFactor 3 and no
        /// other change to the counter, ticks one to three bring it to 0 and the fourth raises the
        /// alarm. A GuardTime of 0 stops the timer instead.
        /// </summary>
        void GuardTimeAlarm(CanOpenDev device, UInt32 id)
        {
            Byte index;
            if (device.GuardTime > 0)
            {
                Debug.WriteLine("Producing nodeguard-requests: ");
                for (index = 0; index < NMT_MAX_NODE_ID;index ++)
                {
                    //ignore unknown nodes and device's id
                    if (device.NMTTable[index] != NodeState.Unknown_state && index != device.NodeID)
                    {
                        //check if the node is still communicating with us
                        if (!(device.nodeGuardStatus[index] > 0))
                       {
                            Debug.WriteLine("Node Guard alarm for nodeId : {0:X}", index);
                           
                            if (device.NodeGuardFailed!=null)
                            {
                                device.NodeGuardFailed(device, new DevInfoArgs { dev = device, NodeID = index });
                            }
                            device.NMTTable[index] = NodeState.Disconnected;
                        }
                        // The decrement and the request still happen after an alarm, so a
                        // Disconnected node keeps being polled.
                        device.nodeGuardStatus[index]--;
                        MasterSendNMTnodeguard(device, index);
                    }
                }
            }
            else
            {
                device.GuardTimeTimer.Stop();
            }
        }

        /// <summary>
        /// Stops all consumer timers and the producer timer, but keeps the objects and their
        /// handlers for the next heartbeatInit.
        /// </summary>
        void heartbeatStop(CanOpenDev device)
        {
            Byte i;
            for (i = 0; i < device.ConsumerHeartbeatCount; i++)
            {
                if (device.ConsumerHeartbeatTimers[i] != null) device.ConsumerHeartbeatTimers[i].Stop();
            }

            if (device.ProducerHeartbeatTimer != null) device.ProducerHeartbeatTimer.Stop();
        }

        /// <summary>
        /// Stops the guard timer, which nodeguardInit reuses.
        /// </summary>
        void nodeguardStop(CanOpenDev device)
        {
            if (device.GuardTimeTimer != null) device.GuardTimeTimer.Stop();
        }

        /// <summary>
        /// Stops heartbeat and node guarding together, undoing lifeGuardInit.
        /// </summary>
        void lifeGuardStop(CanOpenDev device)
        {
            heartbeatStop(device);
            nodeguardStop(device);
        }
    }
}

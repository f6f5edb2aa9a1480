/*
 * Runs the SDO protocol for each transfer line of the device, as server and as client, with
 * segmented, expedited and block transfers. Received frames enter proceedSDO, which finds the role
 * by matching the frame's COB-ID against the server or client entries of the object dictionary,
 * looks up the line in use, and then acts on the command specifier or passes a block segment to
 * receiveSDOblockSegment. All outgoing frames go through sendSDO, which takes the COB-ID from the
 * same entries. Each line's state lives in device.transfers[line] and is shared by the received
 * frames and the line's timer, whose Elapsed handler aborts a line that waited too long. Server
 * lines are reset once their data is stored or sent, while client lines end in finish or an abort
 * and report through their callback.
 */
using System;
using System.Diagnostics;

namespace CanOpen
{
    /// <summary>
    /// SDO transfers on the bus: a line set up and reset, frames and aborts sent, the time-out, and each frame received carried on, block transfers included
    /// </summary>
    public partial class CanOpenDev
    {
        // SDO abort codes of the block transfer (CiA 301)
        private const AbortCodes SDOABT_CS_NOT_VALID = (AbortCodes)0x05040001; // Client/server command specifier not valid or unknown
        private const AbortCodes SDOABT_INVALID_SEQ_NO = (AbortCodes)0x05040003; // Invalid sequence number (block mode only)

        /// <summary>
        /// sets a line up for a new transfer; the timer runs only in the four in-progress states,
        /// so a line set to SDO_RESET or any other state cannot time out, while the data buffer,
        /// whoami and abortCode are kept as they were
        /// </summary>
        private void initSDOline(CanOpenDev device, Byte line, Byte CliServNbr, UInt16 index, Byte subIndex, SDOStatus state)
        {
            Debug.WriteLine("init SDO line nb : {0:X}", line);

            if (state == SDOStatus.SDO_DOWNLOAD_IN_PROGRESS || state == SDOStatus.SDO_UPLOAD_IN_PROGRESS ||
                state == SDOStatus.SDO_BLOCK_DOWNLOAD_IN_PROGRESS || state == SDOStatus.SDO_BLOCK_UPLOAD_IN_PROGRESS)
                StartSDO_TIMER(device, line);
            else
                StopSDO_TIMER(device, line);

            TransferSDO transfer = device.transfers[line];
            transfer.CliServNbr = CliServNbr;
            transfer.index = index;
            transfer.subIndex = subIndex;
            transfer.state = state;
            // the first segment and its response both carry toggle 0, and the toggle alternates
            // from there
            transfer.toggle = 0;
            transfer.count = 0;
            transfer.offset = 0;
            transfer.peerCRCsupport = 0;
            transfer.blksize = 0;
            transfer.ackseq = 0;
            transfer.objsize = 0;
            transfer.lastblockoffset = 0;
            // seqno 0 means the first block segment expected or sent is number 1
            transfer.seqno = 0;
            transfer.endfield = 0;
            // RXSTEP_INIT marks a block transfer whose initiate exchange is not done yet; the
            // block cases in proceedSDO check this step before acting
            transfer.rxstep = RXStep.RXSTEP_INIT;
            transfer.dataType = 0;
            transfer.Callback = null;
        }

        /// <summary>
        /// frees a line: initSDOline with SDO_RESET stops its timer and zeroes the counters, then
        /// the fields that initSDOline leaves alone are cleared too
        /// </summary>
        private void resetSDOline(CanOpenDev device, Byte line)
        {
            Debug.WriteLine("reset SDO line nb : {0:X}", line);

            initSDOline(device, line, 0, 0, 0, SDOStatus.SDO_RESET);
            Array.Clear(device.transfers[line].data, 0, device.transfers[line].data.Length);
            device.transfers[line].whoami = 0;
            device.transfers[line].abortCode = AbortCodes.OD_SUCCESSFUL;
        }

        /// <summary>
        /// sends 8 bytes: a server on its server->client cob-id (subindex 2), a client on its client->server cob-id (subindex 1)
        /// </summary>
        private byte sendSDO(CanOpenDev device, Byte whoami, Byte CliServNbr, Byte[] data)
        {
            // the role picks the range of entries: server entries for a server, client entries for
            // a client
            UInt16 first = whoami == SDO_SERVER ? device.quickIndexFirst.SDO_SVR : device.quickIndexFirst.SDO_CLT;
            UInt16 last = whoami == SDO_SERVER ? device.quickIndexLast.SDO_SVR : device.quickIndexLast.SDO_CLT;
            CanMsg msg = new CanMsg();

            // a zero first index means there are no entries for this role; CliServNbr counts from
            // the first entry, so with entries from 0x1200 to 0x1201, CliServNbr 2 would give
            // 0x1202, which is past the last entry, and the frame is not sent
            if (first == 0 || first + CliServNbr > last)
            {
                Debug.WriteLine("SendSDO : SDO server or client not found {0:X}", CliServNbr);
                return 0xFF;
            }

            // the COB-ID is read from the object dictionary on each send, so a change to the entry
            // takes effect on the next frame
            msg.ID = Convert.ToUInt32(device.ObjectDictionary[(UInt16)(first + CliServNbr)].SubEntry[whoami == SDO_SERVER ? 2 : 1].Value);
            msg.MsgType = MsgTypes.MSGTYPE_STANDARD;
            msg.MsgLen = 8;
            data.CopyTo(msg.Data, 0);

            // 0 on success and 0xFF on failure, the same convention the other methods of this file
            // return
            if (device.driver.SendMsg(msg))
                return 0;
            return 0xFF;
        }

        private byte sendSDOabort(CanOpenDev device, Byte whoami, Byte CliServNbr, UInt16 index, Byte subIndex, AbortCodes abortCode)
        {
            Byte[] data = new Byte[8];

            Debug.WriteLine("Sending SDO abort {0:X}", abortCode);
            // command specifier 4 in the top three bits, 0x80, marks an abort
            data[0] = 4 << 5;
            data[1] = (byte)((index) & 0xFF); /* index */
            data[2] = (byte)((index >> 8) & 0xFF); /* index */
            data[3] = subIndex; /* subindex */
            // the abort code fills bytes 4 to 7 in BitConverter's byte order; for index 0x1018
            // subindex 2 the first four bytes are 0x80, 0x18, 0x10, 0x02
            BitConverter.GetBytes((UInt32)abortCode).CopyTo(data, 4);

            return sendSDO(device, whoami, CliServNbr, data);
        }

        /// <summary>
        /// handler for the elapsed timer of a line, run for whichever line's timer raised it
        /// </summary>
        private void sdoTransferTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            for (Byte line = 0; line < transfers.Count; line++)
            {
                TransferSDO transfer = transfers[line];
                // each line has its own timer object, so only the line whose timer is the sender
                // is handled, and a line already reset is skipped because its transfer is over
                if (transfer.timer != sender || transfer.state == SDOStatus.SDO_RESET)
                    continue;

                Debug.WriteLine("SDO timeout. SDO response not received. line : {0:X}", line);
                // the state and code are set before the abort is sent, so a client callback
                // reached through closeAbortedSDOline sees SDO_ABORTED_INTERNAL and
                // SDOABT_TIMED_OUT
                transfer.state = SDOStatus.SDO_ABORTED_INTERNAL;
                transfer.abortCode = AbortCodes.SDOABT_TIMED_OUT;
                sendSDOabort(this, transfer.whoami, transfer.CliServNbr, transfer.index, transfer.subIndex, AbortCodes.SDOABT_TIMED_OUT);

                // a client line is handed to closeAbortedSDOline so the callback can learn of the
                // time-out; a server line has nobody to tell and is freed at once
                if (transfer.whoami == SDO_CLIENT)
                    closeAbortedSDOline(this, line);
                else
                    resetSDOline(this, line);
            }
        }

        /// <summary>
        /// a client line aborted here: its callback hears of it and closes the line, else the line is reset
        /// </summary>
        private void closeAbortedSDOline(CanOpenDev device, Byte line)
        {
            TransferSDO transfer = device.transfers[line];
            // with a callback the line stays as it is, aborted with its code, and the callback
            // gets the server node id read from subindex 3 of the client entry; with no callback
            // the line is reset here
            if (transfer.Callback != null)
                transfer.Callback(device, Convert.ToByte(device.ObjectDictionary[(UInt16)(device.quickIndexFirst.SDO_CLT + transfer.CliServNbr)].SubEntry[3].Value));
            else
                resetSDOline(device, line);
        }

        /// <summary>
        /// carries on the SDO transfer that a received frame belongs to, as server or as client
        /// </summary>
        private byte proceedSDO(CanOpenDev device, CanMsg msg)
        {
            // index and subIndex start at 0 so that an abort sent before any line is found names 0
            // and 0
            Byte whoami = SDO_UNKNOWN;
            Byte CliServNbr = 0;
            Byte nodeId = 0;    /* the node id of the server if client */
            Byte line = 0;
            Byte err;
            UInt32 nbBytes;
            UInt16 index = 0;
            Byte subIndex = 0;
            UInt16 offset;
            TransferSDO transfer = null;
            Byte[] data = new Byte[8];

            Debug.WriteLine("proceedSDO, cobID : {0:X}", msg.ID);

            /* Am-I a server ? its client->server cob-id is at subindex 1 */
            if (device.quickIndexFirst.SDO_SVR > 0)
                for (offset = device.quickIndexFirst.SDO_SVR; offset <= device.quickIndexLast.SDO_SVR; offset++)
                {
                    // more than 2 subentries are needed before subindex 1 is read; the first
                    // server entry whose client->server COB-ID equals the frame's ID wins
                    if (device.ObjectDictionary[offset].SubEntry.Count > 2 &&
                        Convert.ToUInt32(device.ObjectDictionary[offset].SubEntry[1].Value) == msg.ID)
                    {
                        whoami = SDO_SERVER;
                        // CliServNbr is the entry's position in the server range, the same number
                        // sendSDO adds to the first index when it sends the reply
                        CliServNbr = (Byte)(offset - device.quickIndexFirst.SDO_SVR);
                        break;
                    }
                }

            /* Am-I a client ? its server->client cob-id is at subindex 2 */
            if (whoami == SDO_UNKNOWN && device.quickIndexFirst.SDO_CLT > 0)
                for (offset = device.quickIndexFirst.SDO_CLT; offset <= device.quickIndexLast.SDO_CLT; offset++)
                {
                    // more than 3 subentries are needed because subindex 3, the server's node id,
                    // is read as well
                    if (device.ObjectDictionary[offset].SubEntry.Count > 3 &&
                        Convert.ToUInt32(device.ObjectDictionary[offset].SubEntry[2].Value) == msg.ID)
                    {
                        whoami = SDO_CLIENT;
                        nodeId = Convert.ToByte(device.ObjectDictionary[offset].SubEntry[3].Value);
                        CliServNbr = (Byte)(offset - device.quickIndexFirst.SDO_CLT);
                        break;
                    }
                }

            // a frame that matches no entry of either role gets no reply, not even an abort
            if (whoami == SDO_UNKNOWN)
                return 0xFF; /* This SDO was not for us ! */

            // a nonzero err means no line is in use for this entry and role, so transfer stays
            // null; only requests that open a line, or an abort that is then ignored, can go on
            // from there
            err = getSDOlineOnUse(device, CliServNbr, whoami, out line);
            if (err == 0)
            {
                transfer = device.transfers[line];
                index = transfer.index;
                subIndex = transfer.subIndex;
            }

            // the size is checked after the lookup so that the abort names the index and subindex
            // of the running transfer, if there is one
            if (msg.MsgLen != 8)
            {
                Debug.WriteLine("Error size SDO {0:X}", msg.MsgLen);
                return abort(AbortCodes.SDOABT_GENERAL_ERROR);
            }

            /* segments of a block carry a sequence number instead of a command specifier */
            if (transfer != null && transfer.rxstep == RXStep.RXSTEP_STARTED && msg.Data[0] != 4 << 5 &&
                ((whoami == SDO_SERVER && transfer.state == SDOStatus.SDO_BLOCK_DOWNLOAD_IN_PROGRESS) ||
                 (whoami == SDO_CLIENT && transfer.state == SDOStatus.SDO_BLOCK_UPLOAD_IN_PROGRESS)))
                return receiveSDOblockSegment(device, whoami, CliServNbr, line, msg);

            // frames not passed on as block segments start with a command specifier, whose meaning
            // depends on the role
            switch (getSDOcs(msg.Data[0]))
            {
                // cs 0 is a data segment: received by a server in a segmented download, by a
                // client in a segmented upload
                case 0:
                    /* a download segment to the server, an upload segment to the client */
                    if (!lineIs(whoami == SDO_SERVER ? SDOStatus.SDO_DOWNLOAD_IN_PROGRESS : SDOStatus.SDO_UPLOAD_IN_PROGRESS))
                        return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                    // the timer restarts before the checks, and an abort that follows is sent as
                    // well
                    RestartSDO_TIMER(device, line);
                    // a segment with the same toggle as the last accepted one is refused, not
                    // taken as a repeat
                    if (transfer.toggle != getSDOt(msg.Data[0]))
                        return abort(AbortCodes.SDOABT_TOGGLE_NOT_ALTERNED);
                    // n gives the unused bytes of the segment, so n = 2 stores the 5 bytes from
                    // byte 1 to byte 5
                    if (SDOtoLine(device, line, (UInt32)(7 - getSDOn3(msg.Data[0])), msg.Data, 1) != 0)
                        return abort(AbortCodes.SDOABT_GENERAL_ERROR);

                    /* server: download segment response (cs = 1); client: upload segment request (cs = 3) */
                    transfer.toggle = (Byte)(transfer.toggle ^ 1);
                    // after the flip the server answers with the toggle it received (toggle ^ 1
                    // undoes the flip), while the client asks for the next segment with the new
                    // toggle
                    data[0] = (Byte)(whoami == SDO_SERVER ? (1 << 5) | ((transfer.toggle ^ 1) << 4) : (3 << 5) | (transfer.toggle << 4));
                    // c = 0 means more segments follow, so the response or request goes out at
                    // once
                    if (getSDOc(msg.Data[0]) == 0)
                        return sendSDO(device, whoami, CliServNbr, data);
                    // the client has received the last segment, so it finishes without sending
                    // another request
                    if (whoami == SDO_CLIENT)
                        return finish();
                    // store writes the data to the dictionary and resets the line before the
                    // response goes out; the response was built into data beforehand, so the reset
                    // does not change it
                    if (store() != 0)
                        return 0xFF;
                    return sendSDO(device, whoami, CliServNbr, data);

                // cs 1 is a request to initiate a download when received by a server, and a
                // download segment response when received by a client
                case 1:
                    if (whoami == SDO_SERVER)
                    {
                        /* initiate download */
                        index = getSDOindex(msg.Data[1], msg.Data[2]);
                        subIndex = getSDOsubIndex(msg.Data[3]);
                        // open refuses when a transfer is already in use on this entry or no line
                        // is free, and sends the abort itself
                        if (open(SDOStatus.SDO_DOWNLOAD_IN_PROGRESS) != 0)
                            return 0xFF;

                        // e = 1: the data is carried in bytes 4 to 7 of this frame
                        if (getSDOe(msg.Data[0]) != 0)
                        {
                            /* expedited: the data is in the request, the transfer is finished */
                            nbBytes = getSDOs(msg.Data[0]) != 0 ? (UInt32)(4 - getSDOn2(msg.Data[0])) : 4;
                            // with s = 1, n counts the unused bytes, so n = 1 gives 3 bytes; with
                            // s = 0 all 4 bytes are taken
                            transfer.count = nbBytes;
                            SDOtoLine(device, line, nbBytes, msg.Data, 4);
                            if (store() != 0)
                                return 0xFF;
                        }
                        else if (getSDOs(msg.Data[0]) != 0 && setSDOlineRestBytes(device, line, BitConverter.ToUInt32(msg.Data, 4)) != 0)
                            return abort(AbortCodes.SDOABT_GENERAL_ERROR);

                        /* initiate download response, cs = 3 */
                        return respond(3 << 5);
                    }

                    /* client: download segment response */
                    if (!lineIs(SDOStatus.SDO_DOWNLOAD_IN_PROGRESS))
                        return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                    // the server's response carries the toggle of the segment it confirms, so it
                    // must equal the client's current toggle before the flip
                    RestartSDO_TIMER(device, line);
                    if (transfer.toggle != getSDOt(msg.Data[0]))
                        return abort(AbortCodes.SDOABT_TOGGLE_NOT_ALTERNED);
                    transfer.toggle = (Byte)(transfer.toggle ^ 1);
                    // the next segment goes out with the new toggle, or the transfer finishes when
                    // no bytes are left
                    return nextSegment();

                // cs 2 is a request to initiate an upload when received by a server, and the
                // response to that request when received by a client
                case 2:
                    if (whoami == SDO_SERVER)
                    {
                        /* initiate upload */
                        index = getSDOindex(msg.Data[1], msg.Data[2]);
                        subIndex = getSDOsubIndex(msg.Data[3]);
                        // load copies the object from the dictionary into the line, so the bytes
                        // left give its size
                        if (open(SDOStatus.SDO_UPLOAD_IN_PROGRESS) != 0 || load() != 0)
                            return 0xFF;

                        getSDOlineRestBytes(device, line, out nbBytes);
                        // more than 4 bytes need segments: the response 0x41 has s = 1 and e = 0,
                        // and its size is in bytes 4 to 7
                        if (nbBytes > 4)
                            /* segmented, the size is indicated */
                            return respond((2 << 5) | 1, nbBytes);

                        /* expedited, the data is in the response */
                        lineToSDO(device, line, nbBytes, data, 4);
                        // an expedited upload is done once this response is sent, so the line is
                        // freed first
                        resetSDOline(device, line);
                        // e and s are set and n is the unused count, so 2 bytes give 0x40 | 0x08 |
                        // 3 = 0x4B; the value round-trips the bytes lineToSDO put in data
                        return respond((Byte)((2 << 5) | ((4 - nbBytes) << 2) | 3), BitConverter.ToUInt32(data, 4));
                    }

                    /* client: initiate upload response */
                    if (!lineIs(SDOStatus.SDO_UPLOAD_IN_PROGRESS))
                        return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                    RestartSDO_TIMER(device, line);
                    // an expedited response carries the whole object, so the transfer finishes at
                    // once
                    if (getSDOe(msg.Data[0]) != 0)
                    {
                        nbBytes = getSDOs(msg.Data[0]) != 0 ? (UInt32)(4 - getSDOn2(msg.Data[0])) : 4;
                        SDOtoLine(device, line, nbBytes, msg.Data, 4);
                        transfer.count = nbBytes;
                        return finish();
                    }
                    // with s = 1 the server gave the object size in bytes 4 to 7
                    if (getSDOs(msg.Data[0]) != 0 && setSDOlineRestBytes(device, line, BitConverter.ToUInt32(msg.Data, 4)) != 0)
                        return abort(AbortCodes.SDOABT_GENERAL_ERROR);

                    /* request the first segment, cs = 3 */
                    data[0] = 3 << 5;
                    // the first request carries toggle 0, the value initSDOline gave the line
                    return sendSDO(device, whoami, CliServNbr, data);

                // cs 3 is an upload segment request when received by a server, and the response to
                // an initiated download when received by a client
                case 3:
                    if (whoami == SDO_SERVER)
                    {
                        /* upload segment request */
                        if (!lineIs(SDOStatus.SDO_UPLOAD_IN_PROGRESS))
                            return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                        RestartSDO_TIMER(device, line);
                        if (transfer.toggle != getSDOt(msg.Data[0]))
                            return abort(AbortCodes.SDOABT_TOGGLE_NOT_ALTERNED);
                        // the segment is sent with the toggle of the request and then the toggle
                        // flips, so the next request must carry the other value
                        err = sendSegment();
                        transfer.toggle = (Byte)(transfer.toggle ^ 1);
                        getSDOlineRestBytes(device, line, out nbBytes);
                        // the line is freed only when the segment was sent and nothing is left
                        if (err == 0 && nbBytes == 0)
                            resetSDOline(device, line);
                        return err;
                    }

                    /* client: initiate download response */
                    if (!lineIs(SDOStatus.SDO_DOWNLOAD_IN_PROGRESS))
                        return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                    RestartSDO_TIMER(device, line);
                    // the first segment goes out with toggle 0
                    return nextSegment();

                // cs 4 is an abort from the peer; with no line in use there is nothing to end and
                // nothing is sent back
                case 4:
                    /* abort received */
                    if (transfer == null)
                        return 0;
                    Debug.WriteLine("SDO. Received SDO abort. Code : {0:X}", BitConverter.ToUInt32(msg.Data, 4));
                    // a server just frees its line
                    if (whoami == SDO_SERVER)
                    {
                        resetSDOline(device, line);
                        return 0;
                    }
                    // a client line keeps the received code and SDO_ABORTED_RCV so the callback
                    // and later readers can see why it ended
                    StopSDO_TIMER(device, line);
                    transfer.state = SDOStatus.SDO_ABORTED_RCV;
                    transfer.abortCode = (AbortCodes)BitConverter.ToInt32(msg.Data, 4);
                    if (transfer.Callback != null)
                        transfer.Callback(device, nodeId);
                    return 0;

                // cs 5 is a block upload message when received by a server, and a block download
                // response when received by a client
                case 5:
                    if (whoami == SDO_SERVER)
                    {
                        /* block upload */
                        if (getSDOblockSC(msg.Data[0]) == SDO_BCS_INITIATE_UPLOAD_REQUEST)
                        {
                            index = getSDOindex(msg.Data[1], msg.Data[2]);
                            subIndex = getSDOsubIndex(msg.Data[3]);
                            if (open(SDOStatus.SDO_BLOCK_UPLOAD_IN_PROGRESS) != 0 || load() != 0)
                                return 0xFF;
                            // byte 4 of the request is the number of segments per block the client
                            // accepts
                            transfer.blksize = msg.Data[4];
                            // objsize takes the line's count after load, and the response reports
                            // it with the size bit (1 << 1) set
                            transfer.objsize = transfer.count;
                            /* initiate block upload response (cs = 6), the size is indicated */
                            return respond((6 << 5) | (1 << 1) | SDO_BSS_INITIATE_UPLOAD_RESPONSE, transfer.objsize);
                        }
                        // every other subcommand needs an open block upload line
                        if (!lineIs(SDOStatus.SDO_BLOCK_UPLOAD_IN_PROGRESS))
                            return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                        RestartSDO_TIMER(device, line);
                        switch (getSDOblockSC(msg.Data[0]))
                        {
                            case SDO_BCS_START_UPLOAD:
                                // each step is accepted only once, in order: start from
                                // RXSTEP_INIT, then acknowledgements and the end request while
                                // RXSTEP_STARTED; anything else falls through to the abort
                                if (transfer.rxstep != RXStep.RXSTEP_INIT)
                                    break;
                                transfer.rxstep = RXStep.RXSTEP_STARTED;
                                return sendSDOblock(device, whoami, CliServNbr, line);
                            case SDO_BCS_UPLOAD_RESPONSE:
                                if (transfer.rxstep != RXStep.RXSTEP_STARTED)
                                    break;
                                return ackSDOblock(device, whoami, CliServNbr, line, msg);
                            case SDO_BCS_END_UPLOAD_REQUEST:
                                if (transfer.rxstep != RXStep.RXSTEP_STARTED)
                                    break;
                                // the client has confirmed the end, so the server's line is freed
                                resetSDOline(device, line);
                                return 0;
                        }
                        return abort(SDOABT_CS_NOT_VALID);
                    }

                    /* client: block download responses */
                    if (!lineIs(SDOStatus.SDO_BLOCK_DOWNLOAD_IN_PROGRESS))
                        return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                    // the server's initiate response, its block acknowledgements and its end
                    // response each need an open block download line in the matching step
                    RestartSDO_TIMER(device, line);
                    switch (getSDOblockSC(msg.Data[0]))
                    {
                        case SDO_BSS_INITIATE_DOWNLOAD_RESPONSE:
                            if (transfer.rxstep != RXStep.RXSTEP_INIT)
                                break;
                            transfer.rxstep = RXStep.RXSTEP_STARTED;
                            // byte 4 is the block size the server accepts, used for the first
                            // block
                            transfer.blksize = msg.Data[4];
                            return sendSDOblock(device, whoami, CliServNbr, line);
                        case SDO_BSS_DOWNLOAD_RESPONSE:
                            if (transfer.rxstep != RXStep.RXSTEP_STARTED)
                                break;
                            return ackSDOblock(device, whoami, CliServNbr, line, msg);
                        case SDO_BSS_END_DOWNLOAD_RESPONSE:
                            if (transfer.rxstep != RXStep.RXSTEP_STARTED)
                                break;
                            // the server has confirmed the end of the download
                            return finish();
                    }
                    return abort(SDOABT_CS_NOT_VALID);

                // cs 6 is a block download message when received by a server, and a block upload
                // response when received by a client
                case 6:
                    if (whoami == SDO_SERVER)
                    {
                        /* block download */
                        if (transfer == null)
                        {
                            // the index is read before the subcommand check, so that an abort
                            // names it
                            index = getSDOindex(msg.Data[1], msg.Data[2]);
                            subIndex = getSDOsubIndex(msg.Data[3]);
                            if ((msg.Data[0] & 1) != SDO_BCS_INITIATE_DOWNLOAD_REQUEST)
                                return abort(SDOABT_CS_NOT_VALID);
                            if (open(SDOStatus.SDO_BLOCK_DOWNLOAD_IN_PROGRESS) != 0)
                                return 0xFF;
                            // the server goes straight to RXSTEP_STARTED because the client's
                            // segments come next, with no start message between them
                            transfer.rxstep = RXStep.RXSTEP_STARTED;
                            transfer.blksize = SDO_BLOCK_SIZE;
                            // bit 1 is s: the size of the data set is in bytes 4 to 7; without it
                            // objsize stays 0 and endSDOblock skips the size check
                            if ((msg.Data[0] & 2) != 0) /* if data set size is indicated */
                                transfer.objsize = BitConverter.ToUInt32(msg.Data, 4);
                            /* initiate block download response (cs = 5) with the block size */
                            return respond((5 << 5) | SDO_BSS_INITIATE_DOWNLOAD_RESPONSE, SDO_BLOCK_SIZE);
                        }
                        // an end request is accepted only after the last segment has set
                        // RXSTEP_END
                        if (transfer.state != SDOStatus.SDO_BLOCK_DOWNLOAD_IN_PROGRESS || transfer.rxstep != RXStep.RXSTEP_END ||
                            (msg.Data[0] & 1) != SDO_BCS_END_DOWNLOAD_REQUEST)
                            return abort(SDOABT_CS_NOT_VALID);
                        // endSDOblock adds the last segment and checks the size, then store writes
                        // to the dictionary and frees the line before the end response is sent
                        if (endSDOblock(device, whoami, CliServNbr, line, msg) != 0 || store() != 0)
                            return 0xFF;
                        data[0] = (5 << 5) | SDO_BSS_END_DOWNLOAD_RESPONSE;
                        return sendSDO(device, whoami, CliServNbr, data);
                    }

                    /* client: block upload responses */
                    if (!lineIs(SDOStatus.SDO_BLOCK_UPLOAD_IN_PROGRESS))
                        return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                    RestartSDO_TIMER(device, line);
                    // the initiate response moves the client to RXSTEP_STARTED and sends the start
                    // message, after which segments arrive through receiveSDOblockSegment
                    if (transfer.rxstep == RXStep.RXSTEP_INIT && (msg.Data[0] & 1) == SDO_BSS_INITIATE_UPLOAD_RESPONSE)
                    {
                        transfer.rxstep = RXStep.RXSTEP_STARTED;
                        // the client counts its blocks with SDO_BLOCK_SIZE, the size its
                        // acknowledgements announce
                        transfer.blksize = SDO_BLOCK_SIZE;
                        if ((msg.Data[0] & 2) != 0) /* if data set size is indicated */
                            transfer.objsize = BitConverter.ToUInt32(msg.Data, 4);
                        data[0] = (5 << 5) | SDO_BCS_START_UPLOAD;
                        return sendSDO(device, whoami, CliServNbr, data);
                    }
                    // once the last segment has set RXSTEP_END, only the server's end message is
                    // accepted
                    if (transfer.rxstep != RXStep.RXSTEP_END || (msg.Data[0] & 1) != SDO_BSS_END_UPLOAD_RESPONSE)
                        return abort(SDOABT_CS_NOT_VALID);
                    if (endSDOblock(device, whoami, CliServNbr, line, msg) != 0)
                        return 0xFF;
                    data[0] = (5 << 5) | SDO_BCS_END_UPLOAD_REQUEST;
                    // the end request is sent and the transfer finishes whatever sendSDO returns
                    sendSDO(device, whoami, CliServNbr, data);
                    return finish();

                // cs 7 is not defined, and the peer is told so
                default:
                    Debug.WriteLine("SDO. Received unknown command specifier : {0:X}", getSDOcs(msg.Data[0]));
                    return abort(SDOABT_CS_NOT_VALID);
            }

            // false when no line is in use, so every step after an initiation aborts instead of
            // touching a null transfer
            bool lineIs(SDOStatus state)
            {
                return transfer != null && transfer.state == state;
            }

            // failedSDO gets the index and subindex as they stand, either from the line in use or
            // from the request being handled
            byte abort(AbortCodes abortCode)
            {
                failedSDO(device, CliServNbr, whoami, index, subIndex, abortCode);
                return 0xFF;
            }

            /* opens a line for a transfer that the client initiates */
            byte open(SDOStatus state)
            {
                if (transfer != null || getSDOfreeLine(device, whoami, out line) != 0)
                {
                    Debug.WriteLine("SDO error : Transmission yet started or no line free. Server : {0:X}", CliServNbr);
                    return abort(AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                }
                // the line takes the state of the transfer, which also starts its timer
                initSDOline(device, line, CliServNbr, index, subIndex, state);
                transfer = device.transfers[line];
                return 0;
            }

            byte load()
            {
                // on failure the dictionary's own abort code is sent to the peer
                AbortCodes errorCode = objdictToSDOline(device, line);
                return errorCode == AbortCodes.OD_SUCCESSFUL ? (byte)0 : abort(errorCode);
            }

            byte store()
            {
                // on success the line is freed; on failure the line stays open after the abort is
                // sent
                AbortCodes errorCode = SDOlineToObjdict(device, line);
                if (errorCode != AbortCodes.OD_SUCCESSFUL)
                    return abort(errorCode);
                resetSDOline(device, line);
                return 0;
            }

            // reached only from client paths, so nodeId holds the server's node id; the line is
            // left in SDO_FINISHED and is not reset here
            byte finish()
            {
                StopSDO_TIMER(device, line);
                transfer.state = SDOStatus.SDO_FINISHED;
                if (transfer.Callback != null)
                    transfer.Callback(device, nodeId);
                return 0;
            }

            /* a server's response naming the index and subindex, with 4 bytes of data */
            byte respond(int command, UInt32 value = 0)
            {
                // used only by the server paths: the command, the index in little-endian order,
                // the subindex, and the value in bytes 4 to 7
                data[0] = (Byte)command;
                data[1] = (Byte)(index & 0xFF);
                data[2] = (Byte)((index >> 8) & 0xFF);
                data[3] = subIndex;
                BitConverter.GetBytes(value).CopyTo(data, 4);
                return sendSDO(device, whoami, CliServNbr, data);
            }

            /* sends the line's next segment, cs = 0, the last one with c = 1 */
            byte sendSegment()
            {
                // the command byte has cs 0 and the current toggle in bit 4
                UInt32 rest;
                getSDOlineRestBytes(device, line, out rest);
                UInt32 n = Math.Min(rest, 7);
                // more than 7 bytes left gives c = 0 with no n; otherwise n is the unused count
                // and c = 1, so 3 bytes left give (4 << 1) | 1 = 0x09, plus the toggle
                data[0] = (Byte)((transfer.toggle << 4) | (rest > 7 ? 0 : (int)((7 - n) << 1) | 1));
                if (lineToSDO(device, line, n, data, 1) != 0)
                    return abort(AbortCodes.SDOABT_GENERAL_ERROR);
                return sendSDO(device, whoami, CliServNbr, data);
            }

            /* client download: the next segment, or the end when all is sent */
            byte nextSegment()
            {
                UInt32 rest;
                getSDOlineRestBytes(device, line, out rest);
                // the download finishes only when the server has confirmed the segment that
                // emptied the line
                return rest == 0 ? finish() : sendSegment();
            }
        }

        /// <summary>
        /// a segment of a block: stored while the sequence numbers follow each other, the block acknowledged after its last segment
        /// </summary>
        private byte receiveSDOblockSegment(CanOpenDev device, Byte whoami, Byte CliServNbr, Byte line, CanMsg msg)
        {
            TransferSDO transfer = device.transfers[line];
            // bit 7 flags the last segment and the low seven bits are the sequence number
            Byte SeqNo = (Byte)(msg.Data[0] & 0x7F);
            Byte[] data = new Byte[8];

            RestartSDO_TIMER(device, line);
            // the first segment of each block must be 1 and each one after it must follow on,
            // because seqno is reset to 0 after every acknowledgement
            if (SeqNo != transfer.seqno + 1)
            {
                Debug.WriteLine("SDO error : block segment out of sequence : {0:X}", SeqNo);
                failedSDO(device, CliServNbr, whoami, transfer.index, transfer.subIndex, SDOABT_INVALID_SEQ_NO);
                return 0xFF;
            }
            transfer.seqno = SeqNo;

            // for the last segment the count of unused bytes comes only in the end message, so the
            // whole frame is kept and nothing is stored yet
            if ((msg.Data[0] & 0x80) != 0)
            {
                /* last segment: kept until the end tells how many of its bytes are data */
                transfer.rxstep = RXStep.RXSTEP_END;
                msg.Data.CopyTo(transfer.tmpData, 0);
            }
            else if (SDOtoLine(device, line, 7, msg.Data, 1) != 0)
            {
                failedSDO(device, CliServNbr, whoami, transfer.index, transfer.subIndex, AbortCodes.SDOABT_GENERAL_ERROR);
                return 0xFF;
            }

            // no acknowledgement is sent until the block is full (the sequence number reaches
            // blksize) or the last segment has arrived; with blksize 4, segments 1 to 3 get no
            // reply
            if (transfer.rxstep != RXStep.RXSTEP_END && SeqNo < transfer.blksize)
                return 0;

            /* block acknowledge with the last sequence number received and the next block size */
            data[0] = (Byte)((whoami == SDO_SERVER ? 5 << 5 | SDO_BSS_DOWNLOAD_RESPONSE : 5 << 5 | SDO_BCS_UPLOAD_RESPONSE));
            // byte 1 acknowledges the last segment received in order, and byte 2 gives the size of
            // the next block
            data[1] = transfer.seqno;
            data[2] = SDO_BLOCK_SIZE;
            // reset so that the next block starts again at sequence number 1
            transfer.seqno = 0;
            return sendSDO(device, whoami, CliServNbr, data);
        }

        /// <summary>
        /// sends the segments of the next block, the last segment of the data flagged
        /// </summary>
        private byte sendSDOblock(CanOpenDev device, Byte whoami, Byte CliServNbr, Byte line)
        {
            TransferSDO transfer = device.transfers[line];
            UInt32 nbBytes;

            // the start of the block is saved so that ackSDOblock can go back to the first segment
            // the peer did not confirm
            transfer.lastblockoffset = transfer.offset;
            // sends up to blksize segments in one call without waiting; seqno ends as the number
            // of the last segment sent, which ackSDOblock compares with the acknowledgement
            for (Byte SeqNo = 1; SeqNo <= transfer.blksize; SeqNo++)
            {
                Byte[] data = new Byte[8];
                transfer.seqno = SeqNo;
                getSDOlineRestBytes(device, line, out nbBytes);
                data[0] = SeqNo;
                // 7 bytes or fewer left means this segment ends the data; with 20 bytes left,
                // segments 1 and 2 carry 7 bytes each and segment 3 carries 6 with endfield 1, and
                // with nothing left a single empty segment is sent with endfield 7
                if (nbBytes <= 7)
                {
                    data[0] |= 0x80;
                    transfer.endfield = (Byte)(7 - nbBytes);
                }
                // the bytes beyond the last copied one stay zero because data is new for each
                // segment
                if (lineToSDO(device, line, Math.Min(nbBytes, 7), data, 1) != 0)
                {
                    failedSDO(device, CliServNbr, whoami, transfer.index, transfer.subIndex, AbortCodes.SDOABT_GENERAL_ERROR);
                    return 0xFF;
                }
                // the result of each send is not checked, so a failed send shows up only as a
                // missing acknowledgement or a time-out
                sendSDO(device, whoami, CliServNbr, data);
                if (nbBytes <= 7)
                    break;
            }
            return 0;
        }

        /// <summary>
        /// a block acknowledged: the end exchange once all is sent, else the next block from the segment after the last one received
        /// </summary>
        private byte ackSDOblock(CanOpenDev device, Byte whoami, Byte CliServNbr, Byte line, CanMsg msg)
        {
            TransferSDO transfer = device.transfers[line];
            // only the low seven bits of byte 1 are the sequence number
            Byte AckSeq = (Byte)(msg.Data[1] & 0x7F);
            UInt32 nbBytes;

            transfer.ackseq = AckSeq;
            // the peer chooses the size of the next block in every acknowledgement
            transfer.blksize = msg.Data[2];
            getSDOlineRestBytes(device, line, out nbBytes);
            // everything has been read from the line and the last segment sent is confirmed, so
            // the end message goes out with endfield in bits 4 to 2 telling how many bytes of the
            // last segment were unused
            if (nbBytes == 0 && AckSeq == transfer.seqno)
            {
                /* end block upload response or end block download request, with the bytes unused in the last segment */
                Byte[] data = new Byte[8];
                data[0] = (Byte)((6 << 5) | (transfer.endfield << 2) | (whoami == SDO_SERVER ? SDO_BSS_END_UPLOAD_RESPONSE : SDO_BCS_END_DOWNLOAD_REQUEST));
                return sendSDO(device, whoami, CliServNbr, data);
            }

            // every segment before the acknowledged one carried 7 bytes, so the offset goes back
            // to the first segment not confirmed; with the block starting at 0 and AckSeq 3,
            // sending resumes at byte 21
            transfer.offset = transfer.lastblockoffset + 7u * AckSeq;
            // an acknowledgement past the last segment sent, or an offset beyond the line's count,
            // ends the transfer
            if (AckSeq > transfer.seqno || transfer.offset > transfer.count)
            {
                Debug.WriteLine("SDO error : block acknowledged with a bad sequence number : {0:X}", AckSeq);
                failedSDO(device, CliServNbr, whoami, transfer.index, transfer.subIndex, SDOABT_INVALID_SEQ_NO);
                return 0xFF;
            }
            // sends the next block, which also repeats any segments of the last block that were
            // not confirmed
            return sendSDOblock(device, whoami, CliServNbr, line);
        }

        /// <summary>
        /// end of a block transfer: the data of the last segment stored, the size checked against the one indicated
        /// </summary>
        private byte endSDOblock(CanOpenDev device, Byte whoami, Byte CliServNbr, Byte line, CanMsg msg)
        {
            TransferSDO transfer = device.transfers[line];

            // the end message gives n in bits 4 to 2, so n = 2 takes 5 bytes from byte 1 of the
            // kept frame; the size check runs after those bytes are added to the offset, and a
            // zero objsize skips it
            if (SDOtoLine(device, line, (UInt32)(7 - ((msg.Data[0] >> 2) & 7)), transfer.tmpData, 1) != 0 ||
                (transfer.objsize != 0 && transfer.objsize != transfer.offset))
            {
                // a short or long transfer is aborted with SDOABT_LOCAL_CTRL_ERROR, and the caller
                // then returns 0xFF without storing the data or sending the end reply
                failedSDO(device, CliServNbr, whoami, transfer.index, transfer.subIndex, AbortCodes.SDOABT_LOCAL_CTRL_ERROR);
                return 0xFF;
            }
            return 0;
        }
    }
}

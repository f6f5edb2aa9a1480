/*
 * Runs the client and server bookkeeping for CANopen SDO transfers against a remote node's object
 * dictionary. Each transfer occupies one line in device.transfers, identified by its line number.
 * A client request resolves the node's client number, refuses if that client already has a live
 * line, claims a line in state SDO_RESET, fills it, sends the initiate frame via sendSDO and
 * stores the Callback that later reports the outcome. Helpers move bytes between a line's buffer
 * and 8-byte frames or the local dictionary, with offset as the cursor and count as the total. The
 * WithValue wrappers route completion through CheckReadSDO or CheckWriteSDO, which fetch the
 * result, release the line and pass a value or message on.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace CanOpen
{
    /// <summary>
    /// SDO communication implementation
    /// </summary>
    public partial class CanOpenDev
    {
        /// <summary>
        /// Handles a failed transfer for one client or server number. An SDO abort frame is sent in
        /// every case, even when no live line is found; the return value reflects only whether that
        /// send worked.
        /// </summary>
        private byte failedSDO (CanOpenDev device, Byte CliServNbr, Byte whoami, UInt16 index, Byte subIndex, CanOpenDev.AbortCodes abortCode )
        {
            byte line;
            byte ret = 0;
            byte ret2 = 0;

            // line is only meaningful when ret is 0; otherwise the abort is still sent below but
            // no line state changes.
            ret = getSDOlineOnUse(device , CliServNbr, whoami, out line);
            if (ret == 0) Debug.WriteLine("FailedSDO : line found : {0:X}", line);

            // A server line is released at once, so the next request from that client can claim a
            // fresh line.
            if ( (ret == 0) && (whoami == SDO_SERVER) ) {
                resetSDOline(device, line);
                Debug.WriteLine("FailedSDO : line released : {0:X}", line);
            }

            // A client line is kept, marked SDO_ABORTED_INTERNAL and given the abort code.
            // getSDOlineOnUse then skips it, but getSDOlineToClose still finds it until it is
            // reset.
            if ((ret == 0) && (whoami == SDO_CLIENT)) {
                StopSDO_TIMER(device, line);
                device.transfers[line].state = SDOStatus.SDO_ABORTED_INTERNAL;
                device.transfers[line].abortCode = abortCode;
            }
            Debug.WriteLine("Sending SDO abort ");
            // Stopping the timer before sending means a timeout cannot fire for a transfer that is
            // already being aborted.
            ret2 = sendSDOabort(device, whoami, CliServNbr, index, subIndex, abortCode);

            // The line is closed only after the abort frame has gone out, for client lines only.
            if ((ret == 0) && (whoami == SDO_CLIENT))
                closeAbortedSDOline(device, line);
            if (ret2 != 0) {
                Debug.WriteLine("Unable to send the SDO abort");
                return 0xFF;
            }

            return 0;
        }

        /// <summary>
        /// Finds the first line serving this client or server number in this role that is still
        /// live. Lines in SDO_RESET or SDO_ABORTED_INTERNAL do not count. Returns 0 with the line
        /// number, or 0xFF with line left at 0.
        /// </summary>
        private byte getSDOlineOnUse(CanOpenDev device, Byte CliServNbr, Byte whoami, out Byte line )
        {
            line = 0;


                for (Byte i = 0; i < SDO_MAX_SIMULTANEOUS_TRANSFERS; i++)
                {
                // Both the number and the role must match, because a client and a server line may
                // share the same CliServNbr.
                if ((device.transfers[i].state != SDOStatus.SDO_RESET) &&
                    (device.transfers[i].state != SDOStatus.SDO_ABORTED_INTERNAL) &&
                    (device.transfers[i].CliServNbr == CliServNbr) &&
                    (device.transfers[i].whoami == whoami)  )
                    {
                        line = i;
                        return 0;
                    }
                }

                return 0xFF;
        
        }

        /// <summary>
        /// Claims the lowest-numbered line in SDO_RESET and stamps its role. Returns 255 when all
        /// SDO_MAX_SIMULTANEOUS_TRANSFERS lines are busy.
        /// </summary>
        private byte getSDOfreeLine(CanOpenDev device,Byte whoami, out Byte line)
        {
            Byte i = 0;
            for (i = 0; i < SDO_MAX_SIMULTANEOUS_TRANSFERS; i++)
            {
                if (device.transfers[i].state == SDOStatus.SDO_RESET)
                {
                    line = i;
                    // Only whoami is set here; the caller's initSDOline fills in the remaining
                    // fields.
                    device.transfers[i].whoami = whoami;
                    return 0;
                }
            }

            Debug.WriteLine("Too many SDO in progress. Aborted. {0:X}", i);

            line = 0;
            return 255;
        }

        /// <summary>
        /// Reports how many bytes of the line are still unsent. Always returns 0.
        /// </summary>
        private byte getSDOlineRestBytes(CanOpenDev device, Byte line, out UInt32 nbBytes)
        { 
            // A count of 0 means the total size is unknown, so 0 is reported instead of a negative
            // remainder. Example: count 10 and offset 7 give 3.
            if (device.transfers[line].count == 0)
                nbBytes = 0;
            else
                nbBytes = device.transfers[line].count - device.transfers[line].offset;

            return 0;
        }

        /// <summary>
        /// Copies nbBytes from the line buffer, starting at its offset, into data starting at
        /// byteIndex, then advances offset. This is the outgoing half that fills a frame.
        /// </summary>
        private byte lineToSDO(CanOpenDev device, Byte line, UInt32 nbBytes, Byte[] data, int byteIndex)
        {
            UInt32 offset;

            // Refuses when the end of the copy would pass the buffer limit. Nothing is copied and
            // offset is unchanged.
            if ((device.transfers[line].offset + nbBytes) > SDO_MAX_LENGTH_TRANSFER)
            {
                Debug.WriteLine("SDO Size of data too large. Exceed SDO_MAX_LENGTH_TRANSFER {0:X}", (nbBytes));
                return 0xFF;
            }

            // Also refuses to read past the declared total. Example: count 10 and offset 8 allow
            // at most 2 bytes.
            if ((device.transfers[line].offset + nbBytes) > device.transfers[line].count)
            {
                Debug.WriteLine("SDO Size of data too large. Exceed count {0:X}", (nbBytes));
                return 0xFF;
            }

            offset = device.transfers[line].offset;

            for (Byte i = 0; i < nbBytes; i++)
                data[i+byteIndex] = device.transfers[line].data[offset + i];

            // offset is the cursor for the next call, so successive frames take consecutive slices
            // of the buffer.
            device.transfers[line].offset = device.transfers[line].offset + nbBytes;

            return 0;
        }

        /// <summary>
        /// Records the total transfer size in count, rejecting sizes above SDO_MAX_LENGTH_TRANSFER.
        /// The data itself is not touched.
        /// </summary>
        private byte setSDOlineRestBytes(CanOpenDev device, Byte line, UInt32 nbBytes)
        {
            if (nbBytes > SDO_MAX_LENGTH_TRANSFER)
            {
                Debug.WriteLine("SDO Size of data too large. Exceed SDO_MAX_LENGTH_TRANSFER {0:X}", (nbBytes));
                return 0xFF;
            }

            device.transfers[line].count = nbBytes;
            return 0;
        }
        /// <summary>
        /// Has no effect on a line whose timer has never been created, so only lines already
        /// started by StartSDO_TIMER get a fresh timeout.
        /// </summary>
        private void RestartSDO_TIMER(CanOpenDev device,  int line)
        {
            
            /* first, stop any timer in progress */

            Debug.WriteLine("restartSDO_TIMER for line : {0:X}", line);

            // The stop is followed by a start; StartSDO_TIMER also stops before restarting.
            if (device.transfers[line].timer != null)
            {
                StopSDO_TIMER(device,line);
                StartSDO_TIMER(device,line);
            }
        }

        /// <summary>
        /// Stops the line's timer without disposing of it, so StartSDO_TIMER can reuse the same
        /// object.
        /// </summary>
        private void StopSDO_TIMER(CanOpenDev device, int line)
        {
            Debug.WriteLine("StopSDO_TIMER for line : {0:X}", line);
            // Out-of-range line numbers are ignored rather than indexing past the collection.
            if(device.transfers.Count > line)
            {
                if (device.transfers[line].timer != null)
                {
                    device.transfers[line].timer.Stop();
                }
            }
        }

        /// <summary>
        /// Arms a one-shot timeout of SDO_TIMEOUT_MS for the line. The timer object is created on
        /// first use and reused after that.
        /// </summary>
        private void StartSDO_TIMER(CanOpenDev device, int line)
        {
            Debug.WriteLine("StartSDO_TIMER for line : {0:X}", line);
            if (device.transfers[line].timer != null)
                device.transfers[line].timer.Stop();
            else
                device.transfers[line].timer = new System.Timers.Timer();

            device.transfers[line].timer.Interval = SDO_TIMEOUT_MS;
            // The handler is removed before it is added, so a reused timer keeps a single
            // subscription and does not raise sdoTransferTimer_Elapsed twice.
            device.transfers[line].timer.Elapsed -= new System.Timers.ElapsedEventHandler(sdoTransferTimer_Elapsed);
            device.transfers[line].timer.Elapsed += new System.Timers.ElapsedEventHandler(sdoTransferTimer_Elapsed);
            // AutoReset false makes the timer fire once. Each further timeout has to be armed
            // again.
            device.transfers[line].timer.AutoReset = false;
            device.transfers[line].timer.Start();
        }

        /// <summary>
        /// Loads the local dictionary entry named by the line's index and subIndex into the line
        /// buffer, ready for lineToSDO to send. On failure, the abort code is returned and count
        /// and offset are left as they were.
        /// </summary>
        private AbortCodes objdictToSDOline(CanOpenDev device, Byte line)
        {
            ODType dataType = default(ODType);

            Debug.WriteLine("objdict->line index : {0:X}", device.transfers[line].index);
            Debug.WriteLine("subIndex : {0:X}", device.transfers[line].subIndex);

            AbortCodes res;
            // length goes in as the buffer capacity and comes back from GetODEntry as the entry's
            // actual size.
            UInt32 length = SDO_MAX_LENGTH_TRANSFER;
            /* search index and get length of data */
            res = GetODEntry(device,device.transfers[line].index, device.transfers[line].subIndex, ref device.transfers[line].data, ref length, ref dataType, 1, 0);

            if (res != AbortCodes.OD_SUCCESSFUL)
                return res;

            /* transfer found variables */
            device.transfers[line].count = length;
            // Resetting offset makes the upload start from the first byte of the freshly read
            // value.
            device.transfers[line].offset = 0;

            return AbortCodes.OD_SUCCESSFUL;
        }

        /// <summary>
        /// These decode fields of the SDO command byte: cs is the top three bits. For example, 0x4F
        /// gives cs 2.
        /// </summary>
        private Byte getSDOcs(Byte val){ return (byte)(val >> 5); }       
        /// <summary>
        /// n2 is bits 2–3, the unused-byte count of an expedited frame. For 0x4F it is 3.
        /// </summary>
        private Byte getSDOn2(Byte val) { return (byte)((val >> 2) & 3); }
        /// <summary>
        /// n3 is bits 1–3, used for segment frames; e is bit 1, the expedited flag; s and c are
        /// both bit 0, meaning size indicated or last segment depending on the frame.
        /// </summary>
        private Byte getSDOn3(Byte val) { return (byte)((val >> 1) & 7); }
        /// <summary>
        /// t is bit 4, the toggle bit; blockSC is the low two bits.
        /// </summary>
        private Byte getSDOe(Byte val) { return (byte)((val >> 1) & 1); }
        private Byte getSDOs(Byte val) { return (byte)(val & 1); }
        private Byte getSDOc(Byte val) { return (byte)(val & 1); }
        private Byte getSDOt(Byte val) { return (byte)((val >> 4) & 1); }

        /// <summary>
        /// The index is sent low byte first, so val1 is the low byte. For example, 0x00 and 0x10
        /// give 0x1000.
        /// </summary>
        private UInt16 getSDOindex(Byte val1, Byte val2) { return (UInt16)((val2 << 8) | val1); }
        private Byte getSDOsubIndex(Byte val) { return val; }
        private Byte getSDOblockSC(Byte val) { return (byte)(val & 3); }


        /// <summary>
        /// Appends nbBytes from data, starting at byteIndex, to the line buffer at offset, then
        /// advances offset. This is the incoming half. Only the buffer limit is checked, not count,
        /// so it works when the size was never announced.
        /// </summary>
        private Byte SDOtoLine(CanOpenDev device, Byte line, UInt32 nbBytes, Byte[] data, Byte byteIndex)
        {
            // An oversized segment is rejected whole, leaving both the buffer and offset
            // unchanged.
            if ((device.transfers[line].offset + nbBytes) > SDO_MAX_LENGTH_TRANSFER)
            {
                Debug.WriteLine("SDO Size of data too large. Exceed SDO_MAX_LENGTH_TRANSFER {0:X}", (nbBytes));
                return 0xFF;
            }

            UInt32 offset = device.transfers[line].offset;

            for (Byte i = 0; i < nbBytes; i++)
                device.transfers[line].data[offset + i] = data[i + byteIndex];

            device.transfers[line].offset = device.transfers[line].offset + nbBytes;

            return 0;
        }

        /// <summary>
        /// Writes a completed download from the line buffer into the local dictionary entry named
        /// by index and subIndex.
        /// </summary>
        private AbortCodes SDOlineToObjdict(CanOpenDev device, Byte line)
        {
            AbortCodes res;
            UInt32 length;

            Debug.WriteLine("Enter in SDOlineToObjdict {0:X}", line);

            // When no size was announced, count is 0 and the number of bytes received so far
            // (offset) is taken as the size.
            if (device.transfers[line].count == 0)
                device.transfers[line].count = device.transfers[line].offset;

            length = device.transfers[line].count;

            /* search index and get length of data */
            res = SetODEntry(device,device.transfers[line].index, device.transfers[line].subIndex, device.transfers[line].data, length, true);

            if (res != AbortCodes.OD_SUCCESSFUL)
                return res;

            Debug.WriteLine("exit of SDOlineToObjdict {0:X}", line);

            return AbortCodes.OD_SUCCESSFUL;
        }

        /// <summary>
        /// Starts a client download of count bytes from data to the node's entry index/subIndex. It
        /// sends only the initiate frame; Callback is stored on the line to report completion
        /// later. Returns 0 on success, 254 or 0xFF when no client fits, or 0xFF on a busy client,
        /// no free line, oversize data or a send failure.
        /// </summary>
        private byte writeNetworkDictCallback(CanOpenDev device, Byte nodeId,  UInt16 index, Byte subIndex, UInt32 count, byte dataType, Byte[] data, Action<CanOpenDev, Byte> Callback, Byte endianize, bool useBlockMode)
        {
            Byte ret;
            Byte line=0;
            Byte CliServNbr;
            UInt32 i;
            Byte ind;

            Byte[] buf = new byte[8];

            Debug.WriteLine("Send SDO to write in the dictionary of node : {0:X}", nodeId );
            Debug.WriteLine("At index : {0:X}", index);
            Debug.WriteLine("subIndex : {0:X}", subIndex);
            Debug.WriteLine("nb bytes : {0:X}", count);

            // Values 254 and above are error codes from the lookup and are passed straight back to
            // the caller.
            CliServNbr = GetSDOClientFromNodeId(device, nodeId);

            if (CliServNbr >= 254)
                return CliServNbr;

            // Only one live transfer per client is allowed. An existing line means this request is
            // refused rather than queued.
            ret = getSDOlineOnUse(device, CliServNbr, SDO_CLIENT, out line);
            if (ret == 0)
            {
                Debug.WriteLine("SDO error : Communication yet established. with node : {0:X}", nodeId);
                return 0xFF;
            }
            
            // Claiming a line sets its role to client; initSDOline below sets the rest.
            ret = getSDOfreeLine(device, SDO_CLIENT, out line);
            if (ret != 0)
            {
                Debug.WriteLine("SDO error : No line free, too many SDO in progress. Aborted for node : {0:X}", nodeId);
                return 0xFF;
            }

            Debug.WriteLine("Transmission on line : {0:X}", line);
            
            // Block mode also records the full size in objsize, alongside count.
            if (useBlockMode){
                initSDOline(device, line, CliServNbr, index, subIndex, SDOStatus.SDO_BLOCK_DOWNLOAD_IN_PROGRESS);
                device.transfers[line].objsize = count;
            } else
                initSDOline(device, line, CliServNbr, index, subIndex, SDOStatus.SDO_DOWNLOAD_IN_PROGRESS);

            // The line is released again on oversize data, so a failed request does not hold a
            // line.
            if (setSDOlineRestBytes(device, line, count) != 0)
            {
                resetSDOline(device, line);
                return 0xFF;
            }
            device.transfers[line].dataType = dataType;

            // The whole payload is copied into the line now, so data must hold at least count
            // bytes and can be reused by the caller as soon as this returns.
            for (i = 0; i < count; i++)
            {
                device.transfers[line].data[i] = data[i];
            }

            /* for blockmode, SDO size indicated always in the init phase */
            if (useBlockMode)
            {
                // Block download initiate: the size is always given, in bytes 4–7.
                buf[0] = 0xc2; /* CS=6 SC=1 E=0 S = 0 block download */

                // The precedence of * over >> gives count >> (ind*8), so the size goes out
                // little-endian. For example, 0x0102 becomes 02 01 00 00.
                for (ind = 0; ind < 4; ind++)
                    buf[ind + 4] = (byte)(count >> ind * 8);
            } else {
                // Payloads of up to 4 bytes fit in the initiate frame itself. For count 2, the
                // command is 0x20|(2<<2)|2|1 = 0x2B.
                if (count <= 4) /* expedited transfer */
                {
                    /* expedited, one segment, length indicate number of unused bytes */
                    buf[0] = (byte)((1 << 5) | ((4 - (count)) << 2) | 1 << 1 | 1 << 0);

                    for (ind = 4; ind < 8; ind++)
                        buf[ind] = device.transfers[line].data[ind - 4];

                    // Setting offset to count marks every byte as sent, since nothing follows the
                    // initiate frame.
                    device.transfers[line].offset = count;

                } else { /* normal transfer, length of the data is indicated */
                    // Segmented initiate, command 0x21: the size-indicated flag is set and the
                    // 4-byte size follows. Data goes in later segments.
                    buf[0] = (1 << 5) | (0 << 4) | 1 << 0;

                    for (ind = 0; ind < 4; ind++)
                        buf[ind + 4] = (byte)(count >> ind * 8);
                }
            }

            // Bytes 1–3 carry the target entry in every initiate variant: index low byte, index
            // high byte, then subindex.
            buf[1] = (byte)((index) & 0xFF); /* index */
            buf[2] = (byte)((index >> 8) & 0xFF); /* index */
            buf[3] = subIndex; /* subindex */
            // The callback is stored before sending, so a reply that arrives quickly already finds
            // it.
            device.transfers[line].Callback = Callback;
            
            // On send failure the line is reset, so the client can try again at once.
            ret = sendSDO(device, SDO_CLIENT, CliServNbr, buf);
            if (ret != 0)
            {
                Debug.WriteLine("SDO. Error while sending SDO to node : {0:X}", nodeId);
                resetSDOline(device, line);
                return 0xFF;
            }

            return 0;
        }


        /// <summary>
        /// Scans the dictionary's SDO client entries from quickIndexFirst.SDO_CLT to
        /// quickIndexLast.SDO_CLT for one whose subentry 3 holds nodeId. Returns the match's
        /// zero-based position in that range. Returns 254 when nothing matches, and 0xFF when the
        /// range is empty or an entry has fewer than 4 subentries.
        /// </summary>
        private Byte GetSDOClientFromNodeId(CanOpenDev device, Byte nodeId)
        {
                Byte i = 0;
                Byte CliServNbr = 0;
                UInt16 index;
                UInt16 lastIndex;

                // An index of 0 here is taken to mean the device has no client entries at all.
                index = device.quickIndexFirst.SDO_CLT;
                lastIndex = device.quickIndexLast.SDO_CLT;

            if (index == 0) {
                Debug.WriteLine("No SDO client index found for nodeId {0:X}", nodeId);
                return 0xFF;
            }

            UInt16 i16;
            Byte idx;

            // i16 walks dictionary indexes, while i counts the entries passed. Example: with three
            // client entries, a match in the third returns 2.
            for (i16 = index; i16 <= lastIndex; i16++)
                {
                    // Subentry 3 is read below, so an entry that lacks it stops the search with
                    // 0xFF instead of going on.
                    if (device.ObjectDictionary[i16].SubEntry.Count < 4)
                    {
                        Debug.WriteLine("Subindex 3  not found at index {0:X}", 0x1280 + i);
                        return 0xFF;
                    }

                    // The subentry value is converted to a byte and compared with nodeId.
                    idx = Convert.ToByte(device.ObjectDictionary[i16].SubEntry[3].Value);


                    Debug.WriteLine("index : {0:X}", 0x1280 + i);
                    Debug.WriteLine("nodeIdServer : {0:X}", idx);

                    // CliServNbr serves only as a found flag here; the number returned is i.
                    if (idx == nodeId){
                        CliServNbr = 1;
                        break;
                    }

                    // i is incremented only after a non-matching entry, so it equals the matching
                    // entry's position when the loop breaks.
                    i++;
                }

                // No matching entry gives 254, which callers treat as an error together with 0xFF.
                if (CliServNbr  == 0 ) {
                    Debug.WriteLine("SDO No preset client found to communicate with node : {0:X}", nodeId);
                    return 254;
                }

                Debug.WriteLine("SDO client defined at index  : {0:X}", 0x1280 + i);

                // Position 0 is a valid client number, so callers test for 254 and above, not for
                // zero.
                return i;
        }

        /// <summary>
        /// Starts a client upload of index/subIndex from the node, sending only the initiate frame.
        /// dataType is stored on the line for later decoding, and Callback reports completion. The
        /// return codes match those of the download path.
        /// </summary>
        public byte readNetworkDictCallback(CanOpenDev device, Byte nodeId,  UInt16 index, Byte subIndex, Byte dataType, Action<CanOpenDev, Byte> Callback, bool useBlockMode)
        {
            Byte ret, ind;
            Byte line=0;
            Byte CliServNbr;
            Byte[] buf = new Byte[8];

            Debug.WriteLine("Send SDO to read in the dictionary of node : {0:X}", nodeId);
            Debug.WriteLine("At index : {0:X}", index);
            Debug.WriteLine("subIndex : {0:X}", subIndex);

            // The checks from here to the free-line claim mirror the download path: no client,
            // busy client or no free line each fail before anything is sent.
            CliServNbr = GetSDOClientFromNodeId(device, nodeId);

            if (CliServNbr >= 254)
                return CliServNbr;

            // A live line for this client means a transfer is already running, so the read is
            // refused.
            ret = getSDOlineOnUse(device,CliServNbr, SDO_CLIENT, out line);
            if (ret == 0)
            {
                Debug.WriteLine("SDO error : Communication yet established. with node : {0:X}", nodeId);
                return 0xFF;
            }
            

            ret = getSDOfreeLine(device,SDO_CLIENT, out line);
            if (ret != 0)
            {
                Debug.WriteLine("SDO error : No line free, too many SDO in progress. Aborted for node : {0:X}", nodeId);
                return 0xFF;
            }

            Debug.WriteLine("Transmission on line : {0:X}", line);

            // Block upload initiate has command 0xA0. Byte 4 proposes SDO_BLOCK_SIZE segments per
            // block, and the remaining bytes are zero.
            if (useBlockMode)
            {
                initSDOline(device, line, CliServNbr, index, subIndex, SDOStatus.SDO_BLOCK_UPLOAD_IN_PROGRESS);
                device.transfers[line].dataType = dataType;
                /* data to be send to server */
                buf[0] = (byte)((5 << 5) | (0 << 2) | 0 << 1 | 0 << 0);
                buf[1] = (byte)((index) & 0xFF); /* index */
                buf[2] = (byte)((index >> 8) & 0xFF); /* index */
                buf[3] = subIndex; /* subindex */
                buf[4] = SDO_BLOCK_SIZE; /* block size */

                for (ind = 5; ind < 8; ind++)
                    buf[ind] = 0;
            }else {
                // Plain upload initiate has command 0x40 and zeros in bytes 4–7, since a read
                // carries no data.
                initSDOline(device,line,CliServNbr, index, subIndex,  SDOStatus.SDO_UPLOAD_IN_PROGRESS);
                device.transfers[line].dataType = dataType;
                /* data to be send to server */
                buf[0] = (byte)((2 << 5) | (0 << 2) | 0 << 1 | 0 << 0);
                buf[1] = (byte)((index) & 0xFF); /* index */
                buf[2] = (byte)((index >> 8) & 0xFF); /* index */
                buf[3] = subIndex; /* subindex */
                
                for (ind = 4; ind < 8; ind++)
                    buf[ind] = 0;
            }

            // Both variants store the callback before sending, just as the download path does.
            device.transfers[line].Callback = Callback;

            ret = sendSDO(device, SDO_CLIENT, CliServNbr, buf);
            if (ret != 0)
            {
                Debug.WriteLine("SDO. Error while sending SDO to node : {0:X}", nodeId);
                resetSDOline(device, line);
                return 0xFF;
            }

            return 0;
        }


        /// <summary>
        /// Read SDO data from a network node 
        /// </summary>
        public byte readNetworkDictWithValueCallback(CanOpenDev device, Byte nodeId, UInt16 index, Byte subIndex, Byte dataType, Action<Object> Callback, bool useBlockMode)
        {
            // Wraps Callback so that completion goes through CheckReadSDO, which decodes the data
            // as dataType and frees the line. Only the start status is returned here; the value
            // arrives through Callback.
            Byte ret = readNetworkDictCallback(device, nodeId, index, subIndex, dataType, (dev, node) => CheckReadSDO(dev, node, dataType, Callback), useBlockMode);
            return ret;
        }

        /// <summary>
        /// Write SDO data from a network node 
        /// </summary>
        public byte writeNetworkDictWithValueCallback(CanOpenDev device, Byte nodeId, UInt16 index, Byte subIndex, UInt32 count, Byte dataType, Byte[] data, Action<object> Callback, Byte endianize, bool useBlockMode)
        {
            // Wraps Callback so that completion goes through CheckWriteSDO, which frees the line
            // and passes a result string. endianize is forwarded unchanged.
            Byte ret = writeNetworkDictCallback(device, nodeId, index, subIndex, count, dataType, data, (dev, node) => CheckWriteSDO(dev, node, Callback), endianize, useBlockMode);
            return ret;
        }

        /// <summary>
        /// Send writing SDO block to a slave device, block version, not necessaries all cases.
        /// specs : CIA DSP 301 V4.2.0  : SDO 
        /// </summary>
        public byte writeNetworkDict(CanOpenDev device, Byte nodeId, UInt16 index, Byte subIndex, UInt32 count, Byte dataType, Byte[] data, Action<CanOpenDev, Byte> Callback, Byte endianize, bool useBlockMode)
        {
            Byte ret;
            Byte line = 0;
            Byte CliServNbr = 0;
            UInt32 i;
            Byte ind;

            Byte[] buf = new byte[8];

            Debug.WriteLine("Send SDO to write in the dictionary of node : {0:X}", nodeId);
            Debug.WriteLine("At index : {0:X}", index);
            Debug.WriteLine("subIndex : {0:X}", subIndex);
            Debug.WriteLine("nb bytes : {0:X}", count);

            // Same sequence as writeNetworkDictCallback: resolve the client, refuse a busy client,
            // claim a line, fill it, send the initiate frame and leave completion to Callback.
            CliServNbr = GetSDOClientFromNodeId(device, nodeId);

            if (CliServNbr >= 254)
                return CliServNbr;

            ret = getSDOlineOnUse(device, CliServNbr, SDO_CLIENT, out line);
            if (ret == 0)
            {
                Debug.WriteLine("SDO error : Communication yet established. with node : {0:X}", nodeId);
                return 0xFF;
            }

            ret = getSDOfreeLine(device, SDO_CLIENT, out line);
            if (ret != 0)
            {
                Debug.WriteLine("SDO error : No line free, too many SDO in progress. Aborted for node : {0:X}", nodeId);
                return 0xFF;
            }

            Debug.WriteLine("Transmission on line : {0:X}", line);

            // In block mode objsize holds the size for the later block phases, while count drives
            // the byte copying.
            if (useBlockMode)
            {
                initSDOline(device,line, CliServNbr, index, subIndex,  SDOStatus.SDO_BLOCK_DOWNLOAD_IN_PROGRESS);
                device.transfers[line].objsize = count;
            }
            else
                initSDOline(device,line, CliServNbr, index, subIndex,  SDOStatus.SDO_DOWNLOAD_IN_PROGRESS);

            if (setSDOlineRestBytes(device, line, count) != 0)
            {
                resetSDOline(device, line);
                return 0xFF;
            }
            device.transfers[line].dataType = dataType;

            for (i = 0; i < count; i++)
            {
                device.transfers[line].data[i] = data[i];
            }

            /* for blockmode, SDO size indicated always in the init phase */
            if (useBlockMode)
            {
                // The block initiate always indicates the size, so even payloads of 4 bytes or
                // fewer are not sent expedited.
                buf[0] = 0xc2; /* CS=6 SC=1 E=0 S = 0 block download */

                for (ind = 0; ind < 4; ind++)
                    buf[ind + 4] = (byte)(count >> ind * 8);
            }
            else
            {
                // The expedited frame's bits 2–3 give 4 minus count, the number of unused data
                // bytes. count 4 gives 0x23.
                if (count <= 4) /* expedited transfer */
                {
                    /* expedited, one segment, length indicate number of unused bytes */
                    buf[0] = (byte)((1 << 5) | ((4 - (count)) << 2) | 1 << 1 | 1 << 0);

                    for (ind = 4; ind < 8; ind++)
                        buf[ind] = device.transfers[line].data[ind - 4];

                    // All bytes travel in this one frame, so the line counts as fully sent.
                    device.transfers[line].offset = count;
                }
                else
                { /* normal transfer, length of the data is indicated */
                    // For sizes above 4 the frame carries only the size; segments follow once the
                    // server replies.
                    buf[0] = (1 << 5) | (0 << 4) | 1 << 0;

                    for (ind = 0; ind < 4; ind++)
                        buf[ind + 4] = (byte)(count >> ind * 8);
                }
            }

            buf[1] = (byte)((index) & 0xFF); /* index */
            buf[2] = (byte)((index >> 8) & 0xFF); /* index */
            buf[3] = subIndex; /* subindex */
            // The callback is stored on the line before sending, so it is already present when the
            // reply comes.
            device.transfers[line].Callback = Callback;

            ret = sendSDO(device, SDO_CLIENT, CliServNbr, buf);
            if (ret != 0)
            {
                Debug.WriteLine("SDO. Error while sending SDO to node : {0:X}", nodeId);
                resetSDOline(device, line);
                return 0xFF;
            }

            return 0;
        }


        /// <summary>
        /// Completion handler for readNetworkDictWithValueCallback. It copies out the upload
        /// result, turns it into an object chosen by the data type, releases the line and passes
        /// the object to the caller. The object is a string on failure or for raw data, and a typed
        /// value otherwise.
        /// </summary>
        private void CheckReadSDO(CanOpenDev device, byte nodeid, Byte sdoReadDataType, Action<object> sdoReadResCallback)
        {
            Object iResult = null;
            // The buffer is twice the maximum transfer length, so a finished line never fails the
            // size check.
            Byte[] dataRead = new Byte[SDO_MAX_LENGTH_TRANSFER*2];
            UInt32 count = SDO_MAX_LENGTH_TRANSFER*2;
            CanOpenDev.AbortCodes abortCode = AbortCodes.OD_SUCCESSFUL;

            // On failure the result becomes a message with the abort code as eight hex digits. The
            // else branch is the whole switch below.
            if (getReadResultNetworkDict(device, nodeid, dataRead, ref count, ref abortCode) != CanOpenDev.SDOStatus.SDO_FINISHED)
                iResult = string.Format("Result : Failed in getting information for slave {0:X2}, AbortCode :{1:X8}",
                                nodeid, (int)abortCode);
             else

            switch (sdoReadDataType)
                {
                    // Type 0 or an unknown type yields hex text such as "01-02-03" over exactly
                    // count bytes.
                    case 0: iResult = BitConverter.ToString(dataRead, 0, (int)count); break;
                    // BitConverter reads from the start of the buffer in host byte order; CANopen
                    // sends data little-endian, so the two agree on little-endian hosts.
                    case (byte)ODType.boolean: iResult = BitConverter.ToBoolean(dataRead, 0); break;   
                    case (byte)ODType.int8: iResult = (sbyte)(dataRead[0]); break;
                    case (byte)ODType.int16: iResult = BitConverter.ToInt16(dataRead, 0); break;                    
                    case (byte)ODType.int32: iResult = BitConverter.ToInt32(dataRead, 0); break;
                    case (byte)ODType.uint8: iResult = dataRead[0]; break;
                    case (byte)ODType.uint16: iResult = BitConverter.ToUInt16(dataRead, 0); break;
                    case (byte)ODType.uint32: iResult = BitConverter.ToUInt32(dataRead, 0); break;
                    case (byte)ODType.real32: iResult = BitConverter.ToSingle(dataRead, 0); break;
                    // The string ends at the first zero byte, or at the buffer end if there is
                    // none.
                    case (byte)ODType.visible_string: iResult = Encoding.UTF8.GetString(dataRead.TakeWhile(a => a != 0).ToArray());
                                break;
                    case (byte)ODType.real64: iResult = BitConverter.ToDouble(dataRead, 0); break;
                    case (byte)ODType.int64: iResult = BitConverter.ToInt64(dataRead, 0); break;
                    case (byte)ODType.uint64: iResult = BitConverter.ToUInt64(dataRead, 0); break;
                    default: iResult = BitConverter.ToString(dataRead, 0, (int)count); break;
                }

            Debug.WriteLine(iResult);

            // On success the line was already reset by getReadResultNetworkDict, so this close
            // finds nothing. On failure it releases the line still held.
            closeSDOtransfer(device, nodeid, SDO_CLIENT);

            if (sdoReadResCallback != null)
                sdoReadResCallback(iResult);
        }

        /// <summary>
        /// Completion handler for writeNetworkDictWithValueCallback. It checks the download
        /// outcome, releases the line and passes a result string to the caller.
        /// </summary>
        private void CheckWriteSDO(CanOpenDev device, byte nodeid, Action<object> sdoWriteResCallback)
        {
            CanOpenDev.AbortCodes abortCode = AbortCodes.OD_SUCCESSFUL;
            string iResult = "";

            // Any state other than SDO_FINISHED, including one still in progress, produces the
            // failure message with the abort code.
            if (getWriteResultNetworkDict(device, nodeid, out abortCode) != CanOpenDev.SDOStatus.SDO_FINISHED)
                iResult = string.Format("Result : Failed in getting information for slave: {0:X}, AbortCode: {1:X}", nodeid, abortCode);
            else
                iResult = "SDO Wrtie: Send data OK";

            Debug.WriteLine(iResult);

            // As with reads, this matters only when the line was not already reset by a successful
            // result.
            closeSDOtransfer(device, nodeid, SDO_CLIENT);

            if (sdoWriteResCallback != null)
                sdoWriteResCallback(iResult);
        }

        /// <summary>
        /// Copies a finished upload into data. On entry size is the capacity of data; on return it
        /// is the number of bytes copied, or 0 on any failure. The line is reset only when the
        /// status is SDO_FINISHED.
        /// </summary>
        private SDOStatus getReadResultNetworkDict(CanOpenDev device, Byte nodeId, Byte[] data, ref UInt32 size, ref AbortCodes abortCode)
        {
            UInt32 i;
            byte ret;
            byte line=0;
            byte CliServNbr;

            // The abort code is cleared first, so only the aborted branches below report a
            // non-success code.
            abortCode = CanOpenDev.AbortCodes.OD_SUCCESSFUL;

            CliServNbr = GetSDOClientFromNodeId(device, nodeId);

            if (CliServNbr >= 254)
            {
                size = 0;
                return (SDOStatus.SDO_ABORTED_INTERNAL);
            }

            ret = getSDOlineOnUse(device, CliServNbr, SDO_CLIENT, out line);
            if (ret != 0)
            {
                Debug.WriteLine("SDO error : No line found for communication with node : {0:X}", nodeId);
                size = 0;
                return (SDOStatus.SDO_ABORTED_INTERNAL);
            }

            // Any unfinished state, such as still in progress, is returned unchanged and the line
            // stays allocated.
            if (device.transfers[line].state != SDOStatus.SDO_FINISHED)
            {
                if ((device.transfers[line].state == SDOStatus.SDO_ABORTED_RCV) ||
                    (device.transfers[line].state == SDOStatus.SDO_ABORTED_INTERNAL))
                {
                    abortCode = device.transfers[line].abortCode;
                    size = 0;
                }

                return device.transfers[line].state;
            }

            // When the size was never announced, the received byte count (offset) is used instead.
            if (device.transfers[line].count == 0)
                device.transfers[line].count = device.transfers[line].offset;

            // A buffer that is too small leaves the line intact, so the caller could retry with a
            // larger one.
            if (size < device.transfers[line].count)
            {
                size = 0;
                return SDOStatus.SDO_PROVIDED_BUFFER_TOO_SMALL;
            }

            // Example: 3 bytes received into a 2048-byte buffer returns size 3.
            size = device.transfers[line].count;

            for (i = 0; i < size; i++)
            {
                data[i] = device.transfers[line].data[i];
            }

            // The line is freed once the data has been handed over.
            resetSDOline(device, line);

            return SDOStatus.SDO_FINISHED;
        }

        /// <summary>
        /// Reports the state of the client's download line. The line is freed only when the state
        /// is SDO_FINISHED.
        /// </summary>
        private SDOStatus getWriteResultNetworkDict(CanOpenDev device, Byte nodeId , out AbortCodes abortCode )
        {
            Byte line = 0;
            Byte CliServNbr;
            Byte ret;

            abortCode = CanOpenDev.AbortCodes.OD_SUCCESSFUL;

            CliServNbr = GetSDOClientFromNodeId(device, nodeId);

            if (CliServNbr >= 254)
                return (SDOStatus.SDO_ABORTED_INTERNAL);

            ret = getSDOlineOnUse(device, CliServNbr, SDO_CLIENT, out line);
            if (ret != 0)
            {
                Debug.WriteLine("SDO error : No line found for communication with node : {0:X}", nodeId);
                return SDOStatus.SDO_ABORTED_INTERNAL;
            }

            // The abort code is copied whatever the state, so a successful write reports whatever
            // code the line holds.
            abortCode = device.transfers[line].abortCode;

            if (device.transfers[line].state != SDOStatus.SDO_FINISHED)
                return device.transfers[line].state;

            resetSDOline(device, line);

            return SDOStatus.SDO_FINISHED;
        }

        /// <summary>
        /// Resets the live line of nodeId's client in the given role. Returns 0 when done, 0x85
        /// when no client number resolves and 0xFF when no line is found.
        /// </summary>
        private Byte closeSDOtransfer (CanOpenDev device, Byte nodeId, Byte whoami )
        {
            Byte ret;
            Byte line = 0;
            Byte CliServNbr;

            CliServNbr = GetSDOClientFromNodeId(device, nodeId);

            // 0x85 keeps an unknown node apart from the 0xFF no-line case.
            if (CliServNbr >= 254)
                return 0x85;

            ret = getSDOlineToClose(device,CliServNbr, whoami, out line);
            if (ret != 0)
            {
                Debug.WriteLine("No SDO communication to close");
                return 0xFF;
            }

            resetSDOline(device, line);
           return 0;
        }

        /// <summary>
        /// Like getSDOlineOnUse, but lines in SDO_ABORTED_INTERNAL also match, so aborted client
        /// lines can be released.
        /// </summary>
        private byte getSDOlineToClose(CanOpenDev device, Byte CliServNbr, Byte whoami, out Byte line)
        {
            for (Byte i = 0; i < SDO_MAX_SIMULTANEOUS_TRANSFERS; i++)
            {
                // Only SDO_RESET lines are skipped; the first match in line order wins.
                if (device.transfers[i].state != SDOStatus.SDO_RESET &&
                    device.transfers[i].CliServNbr == CliServNbr &&
                    device.transfers[i].whoami == whoami)
                {
                    line = i;
                    return 0;
                }
            }
            line = 0;
            return 0xFF;
        }
    }
}

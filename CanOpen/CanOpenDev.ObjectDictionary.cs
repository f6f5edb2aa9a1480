/*
 * Reads and writes a device's object dictionary, converts text into typed entry values, and drives
 * SYNC and transmit-PDO production on the CAN bus. GetODEntry serializes an entry into a byte
 * buffer. buildPDO uses it to pack every mapped variable of a transmit PDO into one frame.
 * SetODEntry decodes bytes into an entry, then runs that entry's callbacks; this is how a write to
 * 0x1005 or 0x1006 restarts the SYNC timer through OnCOB_ID_SyncUpdate. Each SYNC tick sends the
 * SYNC frame and then lets sendPDOevent count cyclic PDOs, build RTR PDOs or send event PDOs.
 * Per-PDO counters, inhibit flags and timers live in PDOStatusList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Timers;

namespace CanOpen
{
    public partial class CanOpenDev
    {
        //
        // CANOPEN MASTER
        //

        AbortCodes GetODEntry(CanOpenDev device, UInt16 wIndex, byte bSubindex, ref byte[] DestData, ref uint ExpectedSize, ref ODType DataType, byte checkAccess, byte endianize)
        {
            // The checks run in a fixed order: index exists, subindex exists, read permission
            // (only when checkAccess is nonzero), then capacity against ExpectedSize. So a missing
            // index always wins over a size problem. ExpectedSize is in/out: callers pass their
            // buffer size in bytes and get back the entry's size, either on success or when the
            // entry does not fit.
            UInt32 dataSize;
            ODSubEntry subEntry;
            Byte[] copySource;
            AbortCodes returnCode;

            //Entry does not exist in OD
            if (!device.ObjectDictionary.ContainsKey(wIndex))
            {
                returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
            }
            else if (device.ObjectDictionary[wIndex].SubEntry.Count <= bSubindex)
            {
                // The subindex check compares against the count of the SubEntry list, so valid
                // subindexes run from 0 to Count - 1.
                Debug.WriteLine("Access dictionary error at index:{0:X}, subindex:{1:X}, error:{2:X}", wIndex, bSubindex, AbortCodes.OD_NO_SUCH_SUBINDEX);
                returnCode = AbortCodes.OD_NO_SUCH_SUBINDEX;
            }
            else if (checkAccess > 0 && !device.ObjectDictionary[wIndex].SubEntry[bSubindex].Attribute.HasFlag(ODAttribute.ReadPermission))
            {
                Debug.WriteLine("Access Type : {0:X}", device.ObjectDictionary[wIndex].SubEntry[bSubindex].Attribute);
                returnCode = AbortCodes.OD_READ_NOT_ALLOWED;
            }
            else if (device.ObjectDictionary[wIndex].SubEntry[bSubindex].SizeInBytes > ExpectedSize)
            {
                // The caller can read the required size back from ExpectedSize, grow its buffer
                // and call again.
                ExpectedSize = device.ObjectDictionary[wIndex].SubEntry[bSubindex].SizeInBytes;//tell me I need more!
                returnCode = AbortCodes.SDOABT_OUT_OF_MEMORY;
            }
            else
            {
                // DataType is written before serialization, so callers see the entry type even
                // when serialization later fails.
                DataType = device.ObjectDictionary[wIndex].SubEntry[bSubindex].Type;
                dataSize = device.ObjectDictionary[wIndex].SubEntry[bSubindex].SizeInBytes;
                subEntry = device.ObjectDictionary[wIndex].SubEntry[bSubindex];
                // Starts empty so the length check below never sees null on the paths that reach
                // it.
                copySource = new byte[0];
                try
                {
                    // Each cast unboxes subEntry.Value, and unboxing needs the exact boxed type.
                    // An int16 entry that holds a boxed int, not a short, throws here, and the
                    // catch below turns that into OD_NO_SUCH_OBJECT.
                    switch (DataType)
                    {
                        case ODType.boolean:
                            copySource = BitConverter.GetBytes((bool)(subEntry.Value));
                            break;
                        case ODType.int8:
                            // An 8-bit value is widened to Int16, so copySource holds two bytes,
                            // not one. buildPDO copies only the mapped bit count out of DestData,
                            // so the extra byte is not sent in a PDO.
                            copySource = BitConverter.GetBytes((Int16)(SByte)(subEntry.Value));
                            break;
                        case ODType.int16:
                            copySource = BitConverter.GetBytes((Int16)(subEntry.Value));
                            break;
                        case ODType.int32:
                            copySource = BitConverter.GetBytes((Int32)(subEntry.Value));
                            break;
                        case ODType.uint8:
                            copySource = BitConverter.GetBytes((Int16)(Byte)(subEntry.Value));
                            break;
                        case ODType.uint16:
                            copySource = BitConverter.GetBytes((UInt16)(subEntry.Value));
                            break;
                        case ODType.uint32:
                            copySource = BitConverter.GetBytes((UInt32)(subEntry.Value));
                            break;
                        case ODType.real32:
                            copySource = BitConverter.GetBytes((float)(subEntry.Value));
                            break;
                        case ODType.visible_string:
                            // Each char is cast to a byte, which keeps only its low 8 bits.
                            copySource = ((string)(subEntry.Value)).Select(a => (byte)a).ToArray();
                            // A string reports its actual length, not the declared SizeInBytes,
                            // and no terminator is added. For example, "ABC" gives ExpectedSize 3
                            // and three bytes copied.
                            dataSize = ExpectedSize = (uint)((string)(subEntry.Value)).Length; //buffer size in bytes, no 0x00 at the end
                            break;
                        case ODType.octet_string:
                            copySource = (byte[])(subEntry.Value);
                            break;
                        case ODType.unicode_string:
                            copySource = (byte[])(subEntry.Value);
                            break;
                        case ODType.time_of_day:
                            // Types without a serializer here are all reported as
                            // OD_NO_SUCH_OBJECT, the same code as a missing index.
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.time_difference:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.domain:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.int24:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.real64:
                            copySource = BitConverter.GetBytes((Double)(subEntry.Value));
                            break;
                        case ODType.int40:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.int48:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.int56:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.int64:
                            copySource = BitConverter.GetBytes((long)(subEntry.Value));
                            break;
                        case ODType.uint24:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.uint40:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.uint48:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.uint56:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                        case ODType.uint64:
                            copySource = BitConverter.GetBytes((ulong)(subEntry.Value));
                            break;
                        case ODType.identity:
                        default:
                            returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                            goto endInit;
                    }
                }
                catch (Exception)
                {
                    // Any failure while reading the value lands here, such as a null value or a
                    // boxed type that does not match the entry type.
                    returnCode = AbortCodes.OD_NO_SUCH_OBJECT;
                    goto endInit;
                }

                // Checks the real serialized length against the physical DestData array, which is
                // separate from the ExpectedSize check above. For example, a 4-byte string fits
                // the size check but fails here if DestData has only 3 bytes.
                if (copySource.Length > DestData.Length)
                {
                    returnCode = AbortCodes.SDOABT_OUT_OF_MEMORY;
                    goto endInit;
                }

                // Bytes come out in BitConverter's host byte order. Bytes in DestData past
                // copySource.Length keep their old contents.
                for (int i = 0; i < copySource.Length; i++)
                {
                    DestData[i] = copySource[i];
                }

                ExpectedSize = dataSize;

                returnCode = AbortCodes.OD_SUCCESSFUL;


            }
        endInit: return returnCode;
        }

        /// <summary>
        /// Writes raw bytes into one sub-entry. On success it runs the entry's callbacks and, for
        /// SaveInConfig entries, raises ConfigSaveRequested. Values are decoded from data[0] with
        /// BitConverter, so data must hold at least the type's width. A shorter array makes
        /// BitConverter throw, and this method does not catch it.
        /// </summary>
        AbortCodes SetODEntry(CanOpenDev device, UInt16 index, byte subindex, byte[] data, uint ByteSize, bool CheckAccess)
        {
            AbortCodes returnCode;
            List<ODSubEntry> subEntries;
            ODSubEntry subEntry;

            if (device.ObjectDictionary.ContainsKey(index))
            {
                subEntries = device.ObjectDictionary[index].SubEntry;
                if (subEntries.Count > subindex)
                {
                    subEntry = device.ObjectDictionary[index].SubEntry[subindex];
                    if (CheckAccess)
                    {
                        // The write permission is checked only when CheckAccess is true; internal
                        // callers can pass false to skip it.
                        if (!subEntry.Attribute.HasFlag(ODAttribute.WritePermission))
                        {
                            returnCode = AbortCodes.OD_WRITE_NOT_ALLOWED;
                            goto endInit;
                        }
                    }
                    // The size check is skipped for the three string types, so a string of any
                    // length is accepted. Only visible_string is then actually stored; the other
                    // two are rejected by the switch.
                    if (subEntry != null && (subEntry.SizeInBytes >= ByteSize || subEntry.Type == ODType.visible_string || subEntry.Type == ODType.unicode_string || subEntry.Type == ODType.octet_string))
                    {
                        switch (subEntry.Type)
                        {
                            case ODType.boolean:
                                subEntry.Value = BitConverter.ToBoolean(data, 0);
                                break;

                            case ODType.int8:
                                // Only the first byte is used, reinterpreted as signed. For
                                // example, 0xFF becomes -1.
                                subEntry.Value = (SByte)data[0];
                                break;

                            case ODType.int16:
                                subEntry.Value = BitConverter.ToInt16(data, 0);
                                break;
                            case ODType.int32:
                                subEntry.Value = BitConverter.ToInt32(data, 0);
                                break;
                            case ODType.uint8:
                                subEntry.Value = data[0];
                                break;
                            case ODType.uint16:
                                subEntry.Value = BitConverter.ToUInt16(data, 0);
                                break;
                            case ODType.uint32:
                                subEntry.Value = BitConverter.ToUInt32(data, 0);
                                break;
                            case ODType.real32:
                                subEntry.Value = BitConverter.ToSingle(data, 0);
                                break;
                            case ODType.visible_string:
                                // Decodes bytes as UTF-8 up to the first 0x00 or the end of the
                                // array. For example, 41 42 00 43 stores "AB".
                                subEntry.Value = System.Text.Encoding.UTF8.GetString(data.TakeWhile(a => a != 0x00).ToArray());
                                break;
                            case ODType.octet_string:
                                // Types without a decoder return OD_VALUE_RANGE_EXCEEDED and leave
                                // the stored value unchanged. Callbacks and the config-save event
                                // are skipped.
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.unicode_string:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.time_of_day:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.time_difference:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.domain:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.int24:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.real64:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.int40:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.int48:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.int56:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.int64:
                                subEntry.Value = BitConverter.ToInt64(data, 0);
                                break;
                            case ODType.uint24:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.uint40:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.uint48:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.uint56:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.uint64:
                                subEntry.Value = BitConverter.ToUInt64(data, 0);
                                break;
                            case ODType.pdo_communication_parameter:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.pdo_mapping:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.sdo_parameter:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            case ODType.identity:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                            default:
                                returnCode = AbortCodes.OD_VALUE_RANGE_EXCEEDED;
                                goto endInit;
                        }
                        // Iterates over a snapshot because a callback may change this same list.
                        // OnCOB_ID_SyncUpdate calls startSYNC, which adds to the callbacks of
                        // 0x1005/0x1006 subindex 0. Changing the list while enumerating it
                        // directly would throw.
                        if(subEntry.Callbacks != null)
                            foreach(Func<CanOpenDev, UInt16, byte, UInt32> callback in subEntry.Callbacks.ToList())
                                callback(device, index, subindex);
                        // Only entries flagged SaveInConfig raise ConfigSaveRequested, and only
                        // after the value and the callbacks have been handled.
                        if (subEntry.Attribute.HasFlag(ODAttribute.SaveInConfig))
                            
                            if (ConfigSaveRequested != null) ConfigSaveRequested(device, new DevInfoArgs { dev = device });

                        returnCode = AbortCodes.OD_SUCCESSFUL;
                        goto endInit;
                    }
                }
            }

            // Reached when the subindex is out of range or the size check failed. Both cases
            // report OD_NO_SUCH_SUBINDEX when the index exists.
            returnCode = device.ObjectDictionary.ContainsKey(index) ? AbortCodes.OD_NO_SUCH_SUBINDEX : AbortCodes.OD_NO_SUCH_OBJECT;

        endInit: return returnCode;

        }

        /// <summary>
        /// Finds the first sub-entry whose Name matches, searching every index in dictionary
        /// enumeration order, so duplicate names resolve to one entry only. The new value goes
        /// through its string form and ConvertToType, so the stored object gets the boxed type
        /// GetODEntry expects. It returns false when no entry matches or conversion fails. Unlike
        /// SetODEntry, it runs no callbacks and raises no config-save event.
        /// </summary>
        public bool ChangeParameter(string name, object newValue)
        {
            ODSubEntry entry = ObjectDictionary.Select(a => a.Value).SelectMany(b => b.SubEntry).FirstOrDefault(a => a.Name == name);
            object convertedValue;
            if (entry != null)
            {
                convertedValue = ConvertToType(newValue.ToString(), entry.Type);
                if (convertedValue != null)
                    entry.Value = convertedValue;
                else
                    return false;
            }
            return entry != null;
        }

        /// <summary>
        /// Stores newValue exactly as given, with no conversion, callbacks or permission check. The
        /// caller must pass the exact boxed type for the entry, for example a ushort for uint16, or
        /// a later GetODEntry on it returns OD_NO_SUCH_OBJECT.
        /// </summary>
        public bool ChangeParameter(UInt16 index, byte subindex, object newValue)
        {
            if (ObjectDictionary.ContainsKey(index) && ObjectDictionary[index].SubEntry.Count > subindex)
            {
                ObjectDictionary[index].SubEntry[subindex].Value = newValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses text into the boxed CLR type that GetODEntry unboxes for each numeric ODType. Any
        /// type it does not parse comes back as the same string. A parse failure or overflow is
        /// logged and returns null, which ChangeParameter treats as a failure.
        /// </summary>
        public object ConvertToType(string value, ODType type)
        {
            try
            {
                switch (type)
                {
                    case ODType.boolean:
                        // Only the exact text "1" gives true; "true", "0x1" or anything else gives
                        // false.
                        return value == "1" ? true : false;
                    case ODType.int8:
                        // Any "0x" in the text switches to base 16 after all "0x" occurrences are
                        // removed. For example, "0x1A" gives 26. Hex input for signed types is
                        // read as two's complement, so "0xFF" for int8 gives -1.
                        if (value.Contains("0x"))
                            return Convert.ToSByte(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToSByte(value);
                    case ODType.int16:
                        if (value.Contains("0x"))
                            return Convert.ToInt16(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToInt16(value);
                    case ODType.int32:
                        if (value.Contains("0x"))
                            return Convert.ToInt32(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToInt32(value);
                    case ODType.uint8:
                        if (value.Contains("0x"))
                            return Convert.ToByte(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToByte(value);
                    case ODType.uint16:
                        if (value.Contains("0x"))
                            return Convert.ToUInt16(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToUInt16(value);
                    case ODType.uint32:
                        if (value.Contains("0x"))
                            return Convert.ToUInt32(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToUInt32(value);
                    case ODType.real32:
                        // Floating-point text is parsed with the current culture's number format,
                        // so the decimal separator depends on the machine's culture settings.
                        return Convert.ToSingle(value);
                    case ODType.visible_string:
                        return value;
                    case ODType.octet_string:
                        return value;
                    case ODType.unicode_string:
                        return value;
                    case ODType.time_of_day:
                        return value;
                    case ODType.time_difference:
                        return value;
                    case ODType.domain:
                        return value;
                    case ODType.int24:
                        return value;
                    case ODType.real64:
                        return Convert.ToDouble(value);
                    case ODType.int40:
                        return value;
                    case ODType.int48:
                        return value;
                    case ODType.int56:
                        return value;
                    case ODType.int64:
                        if (value.Contains("0x"))
                            return Convert.ToInt64(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToInt64(value);
                    case ODType.uint24:
                        return value;
                    case ODType.uint40:
                        return value;
                    case ODType.uint48:
                        return value;
                    case ODType.uint56:
                        return value;
                    case ODType.uint64:
                        if (value.Contains("0x"))
                            return Convert.ToUInt64(value.Replace("0x", ""), 16);
                        else
                            return Convert.ToUInt64(value);
                    case ODType.pdo_communication_parameter:
                        return value;
                    case ODType.pdo_mapping:
                        return value;
                    case ODType.sdo_parameter:
                        return value;
                    case ODType.identity:
                        return value;

                    default:
                        return value;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Exception in function ConvertToType: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs after each SYNC: first PostSyncHandler, then, only when csSDO is 1, a SYNC pass
        /// over the transmit PDOs followed by PostTPDOHandler. It returns sendPDOevent's result, or
        /// 0 when PDO handling is skipped.
        /// </summary>
        byte proceedSYNC(CanOpenDev device)
        {
            Debug.WriteLine("SYNC received. Proceed. ");
            if (device.PostSyncHandler != null) PostSyncHandler(this, new DevInfoArgs { dev = device });
            if (device.ComState.csSDO != 1)
            {
                return 0;
            }
            byte retval = sendPDOevent(device, 1);
            if (device.PostTPDOHandler != null) device.PostTPDOHandler(this, new DevInfoArgs { dev = device });
            return retval;
        }

        /// <summary>
        /// Any running timer is stopped first. stopSYNC clears the callbacks on 0x1005/0x1006
        /// subindex 0, and this method then registers OnCOB_ID_SyncUpdate on them again, so a later
        /// write to either entry restarts SYNC. The Contains check keeps the callback from being
        /// added twice.
        /// </summary>
        void startSYNC(CanOpenDev device)
        {
            if (device.syncTimer != null)
            {
                stopSYNC(device);
            }
            List<ODSubEntry> subEntries;
            if (device.ObjectDictionary.ContainsKey(0x1005))
            {
                subEntries = device.ObjectDictionary[0x1005].SubEntry;
                if (subEntries.Count >= 1 && !subEntries[0].Callbacks.Contains(OnCOB_ID_SyncUpdate))
                {
                    subEntries[0].Callbacks.Add(OnCOB_ID_SyncUpdate);
                } 
            }

            if (device.ObjectDictionary.ContainsKey(0x1006))
            {
                subEntries = device.ObjectDictionary[0x1006].SubEntry;
                if (subEntries.Count >= 1 && !subEntries[0].Callbacks.Contains(OnCOB_ID_SyncUpdate))
                {
                    subEntries[0].Callbacks.Add(OnCOB_ID_SyncUpdate);
                }
            }

            // Bit 30 of the SYNC COB-ID marks this device as the SYNC producer in CANopen. With
            // that bit clear or a zero period, the timer is left stopped.
            if ((device.COB_ID_Sync & (1 << 30)) > 0 && device.Sync_Cycle_Period != 0)
            {
                // The timer and its Elapsed handler are created once and reused, so restarts do
                // not add duplicate handlers.
                if (device.syncTimer == null)
                {
                    device.syncTimer = new Timer();
                    device.syncTimer.Elapsed += syncTimer_Elapsed;
                }

                device.syncTimer.AutoReset = true;
                // For example, a period of 10000 microseconds gives a 10 ms interval.
                device.syncTimer.Interval = device.Sync_Cycle_Period / 1000.0; // the period is in microseconds
                device.syncTimer.Start();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the SYNC and PDO work
        /// below runs outside the thread that started the timer.
        /// </summary>
        void syncTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
                sendSYNC(this);
        }

        /// <summary>
        /// PDO processing runs even when the driver rejects the SYNC frame. The return value
        /// reflects only the send.
        /// </summary>
        byte sendSYNC(CanOpenDev device)
        {
            byte retVal = sendSYNCMessage(device);
            proceedSYNC(device);
            return retVal;
        }

        byte sendSYNCMessage(CanOpenDev device)
        {
            CanMsg SyncMsg = new CanMsg();
            Debug.WriteLine("sendSYNC ");
            // Only the low 11 bits of the COB-ID form the standard CAN identifier; flag bits such
            // as bit 30 are masked off.
            SyncMsg.ID = device.COB_ID_Sync & 0x7FF;
            SyncMsg.MsgType = MsgTypes.MSGTYPE_STANDARD; 
            // A SYNC frame carries no data bytes.
            SyncMsg.MsgLen = 0;
            // Returns 1 when the driver accepts the frame and 0 otherwise, the same convention as
            // the NMT senders below.
            if (device.driver.SendMsg(SyncMsg))
                return 1;
            return 0;
        }

        /// <summary>
        /// Clears every callback on 0x1005/0x1006 subindex 0, including any that other code
        /// registered. It then stops the timer but keeps it for reuse.
        /// </summary>
        void stopSYNC(CanOpenDev device)
        {
            List<ODSubEntry> subEntries;
            if (device.ObjectDictionary.ContainsKey(0x1005))
            {
                subEntries = device.ObjectDictionary[0x1005].SubEntry;
                if (subEntries.Count >= 1)
                {
                    subEntries[0].Callbacks.Clear();
                }
            }
            if (device.ObjectDictionary.ContainsKey(0x1006))
            {
                subEntries = device.ObjectDictionary[0x1006].SubEntry;
                if (subEntries.Count >= 1)
                {
                    subEntries[0].Callbacks.Clear();
                }
            }
            if (device.syncTimer != null)
                device.syncTimer.Stop();
        }

        /// <summary>
        /// Runs as a sub-entry callback after SetODEntry stores a new SYNC COB-ID or period. It
        /// reloads both values from the dictionary and restarts SYNC. Convert.ToUInt32 accepts any
        /// numeric boxed type here, unlike the exact unboxing in GetODEntry.
        /// </summary>
        UInt32 OnCOB_ID_SyncUpdate(CanOpenDev device, UInt16 index, byte subindex)
        {
            if (device.ObjectDictionary.ContainsKey(0x1005)) device.COB_ID_Sync = Convert.ToUInt32(device.ObjectDictionary[0x1005].SubEntry[0].Value);
            if (device.ObjectDictionary.ContainsKey(0x1006)) device.Sync_Cycle_Period = Convert.ToUInt32(device.ObjectDictionary[0x1006].SubEntry[0].Value);
            startSYNC(device);
            return 0;
        }

        /// <summary>
        /// Node guarding sends an RTR frame with no data. The identifier combines the target node
        /// id with the NMT error-control base value.
        /// </summary>
        public byte MasterSendNMTnodeguard(CanOpenDev device, byte nodeId)
        {
            CanMsg NMTmsg = new CanMsg();
            NMTmsg.ID = (UInt16)(nodeId | (ushort)CS_Commands.CS_PRODUCER_NMT_ERROR_CONTROL);
            NMTmsg.MsgType = MsgTypes.MSGTYPE_RTR;
            NMTmsg.MsgLen = 0;
            Debug.WriteLine("Send_NODE_GUARD to node : {0:X}", nodeId);
            if (device.driver.SendMsg(NMTmsg))
                return 1;
            return 0;
        }

        /// <summary>
        /// An NMT command always goes on CAN identifier 0 with two bytes: the command specifier,
        /// then the target node id. In CANopen, node id 0 addresses every node.
        /// </summary>
        public byte MasterSendNMTstateChange(CanOpenDev device, byte Node_ID, byte cs)
        {
            CanMsg NMTmsg = new CanMsg();

            Debug.WriteLine("Send_NMT cs : {0:X}", cs);
            Debug.WriteLine("to node : {0:X}", Node_ID);

            NMTmsg.ID = 0;
            NMTmsg.MsgType = MsgTypes.MSGTYPE_STANDARD;
            NMTmsg.MsgLen = 2;
            NMTmsg.Data[0] = cs;
            NMTmsg.Data[1] = Node_ID;
            if (device.driver.SendMsg(NMTmsg))
                return 1;
            return 0;
        }

        /// <summary>
        /// Walks every transmit PDO communication index from quickIndexFirst.PDO_TRS to
        /// quickIndexLast.PDO_TRS, keeping pdoNum in step as the zero-based PDO number. state3
        /// decides what to do with one PDO, state5 sends a frame built for a cyclic SYNC PDO, and
        /// state11 moves on to the next PDO. isSyncEvent is nonzero for a SYNC pass and zero for an
        /// event pass.
        /// </summary>
        byte sendPDOevent(CanOpenDev device, byte isSyncEvent)
        {
            byte pdoNum = 0;
            TransmissionType trans_type = TransmissionType.NOT_SPECIFIED;
            UInt16 pdo_ind;
            UInt16 pdo_ind_map;
            UInt16 pdo_ind_end;
            StateMachine state = StateMachine.state3;

            // PDO transmission is suppressed unless csPDO is exactly 1.
            if (device.ComState.csPDO != 1)
            {
                return 0;
            }
            pdo_ind = quickIndexFirst.PDO_TRS;
            pdo_ind_map = quickIndexFirst.PDO_TRS_MAP;
            pdo_ind_end = quickIndexLast.PDO_TRS;

            // A zero first index means the dictionary has no transmit PDOs, so nothing is done.
            if (pdo_ind > 0)
            {
                // One message object is reused for every cyclic PDO in this pass. buildPDO
                // overwrites its ID, length and mapped bytes each time.
                CanMsg PDOmsg = new CanMsg();

                while (pdo_ind <= pdo_ind_end)
                {
                    switch (state)
                    {
                        case StateMachine.state3:
                            // Bit 31 of the COB-ID in subindex 1 marks the PDO as not valid in
                            // CANopen, so it is skipped.
                            if (device.ObjectDictionary[pdo_ind].SubEntry.Count > 1 && (System.Convert.ToUInt32(device.ObjectDictionary[pdo_ind].SubEntry[1].Value) & 0x80000000) != 0)
                            {
                                Debug.WriteLine("Not a valid PDO {0:X} ", (0x1800 + pdoNum));
                                state = StateMachine.state11;
                                break;
                            }
                            // The transmission type is read from subindex 2 and parsed by name or
                            // number into TransmissionType.
                            trans_type = (TransmissionType)Enum.Parse(typeof(TransmissionType), device.ObjectDictionary[pdo_ind].SubEntry[2].Value.ToString());
                            Debug.WriteLine("Reading PDO at index : {0:X}", 0x1800 + pdoNum);
                            // The counter is only incremented when the earlier conditions hold,
                            // because && short-circuits. The PDO is sent when the counter reaches
                            // the transmission type. For example, with type 3 the counter goes 1,
                            // 2, 3, then resets, so the PDO goes out on every third SYNC.
                            if (isSyncEvent != 0 && trans_type >= TransmissionType.TRANS_SYNC_MIN && trans_type <= TransmissionType.TRANS_SYNC_MAX && device.PDOStatusList.Count > pdoNum && (PDOStatusList[pdoNum].transmit_type_parameter = (byte)(PDOStatusList[pdoNum].transmit_type_parameter + 1)) == (byte)trans_type)
                            {
                                device.PDOStatusList[pdoNum].transmit_type_parameter = 0;
                                Debug.WriteLine("PDO is on SYNCHRO. Trans type : {0:X}", trans_type);
                                if (buildPDO(device, pdoNum, PDOmsg) > 0)
                                {
                                    Debug.WriteLine("Couldn't build TPDO number : {0:X}", pdoNum);
                                    state = StateMachine.state11;
                                    break;
                                }
                                state = StateMachine.state5;
                                break;
                            }
                            // An RTR-triggered SYNC PDO is only built here, into last_message, and
                            // is not sent. Bit 0 of transmit_type_parameter records whether a
                            // valid frame is ready.
                            if ((isSyncEvent > 0 && trans_type == TransmissionType.TRANS_RTR_SYNC) ) 
                            {
                                if (buildPDO(device, pdoNum, device.PDOStatusList[pdoNum].last_message) > 0)
                                {
                                    Debug.WriteLine("Couldn't build TPDO number : {0:X}", pdoNum);
                                    device.PDOStatusList[pdoNum].transmit_type_parameter &= 0xFE;
                                }
                                else
                                {
                                    device.PDOStatusList[pdoNum].transmit_type_parameter |= 1;
                                }

                                state = StateMachine.state11;
                                break;
                            }
                            // Acyclic SYNC PDOs go out on a SYNC pass, and event PDOs on a
                            // non-SYNC pass. Bit 0 of transmit_type_parameter is the inhibit flag
                            // set by sendOnePDOevent: while it is set, event PDOs are held back.
                            if ((isSyncEvent > 0 && trans_type == TransmissionType.TRANS_SYNC_ACYCLIC) || (isSyncEvent == 0 && (trans_type == TransmissionType.TRANS_EVENT_PROFILE || trans_type == TransmissionType.TRANS_EVENT_SPECIFIC) && (device.PDOStatusList[pdoNum].transmit_type_parameter & 0x01) <= 0))
                            {
                                sendOnePDOevent(device, pdoNum);
                                state = StateMachine.state11;
                                break;
                            }
                            Debug.WriteLine("PDO is not on EVENT or synchro or not at this SYNC. Trans type : {0:X}", trans_type);
                            state = StateMachine.state11;
                            break;

                        case StateMachine.state5:
                            sendPdo(device, pdoNum, PDOmsg);
                            state = StateMachine.state11;
                            break;

                        case StateMachine.state11:
                            pdoNum++;
                            pdo_ind++;
                            pdo_ind_map++;
                            Debug.WriteLine("next pdo index : {0:X}", pdoNum);
                            state = StateMachine.state3;
                            break;

                        case StateMachine.state4:
                        default:
                            Debug.WriteLine("Unknown state has been reached :{0:X}", state);
                            // Only state3, state5 and state11 are ever assigned, so reaching this
                            // branch ends the pass with 0xFF.
                            return 0xFF;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Packs each mapped variable of transmit PDO numPdo into pdoMSG.Data, one after another at
        /// bit offsets. It returns 0 on success and 0xFF if a mapped entry cannot be read. The
        /// COB-ID's low 11 bits become the frame identifier.
        /// </summary>
        byte buildPDO(CanOpenDev device, byte numPdo, CanMsg pdoMSG)
        {
            UInt16 pdo_ind = (UInt16)(device.quickIndexFirst.PDO_TRS + numPdo);
            UInt16 pdo_ind_map = (UInt16)(device.quickIndexFirst.PDO_TRS_MAP + numPdo);
            byte i = 0;
            UInt32 intTemp;
            ushort Index;
            byte SubIndex;
            UInt32 SizeInBits;
            uint Size;
            byte maxPdoSize = 0x08;
            UInt32 pdoSize = 0;
            // Subindex 0 of the mapping index holds the number of mapped objects. Subindexes 1 to
            // that number hold the mapping words.
            byte mappedVariableCount = System.Convert.ToByte(device.ObjectDictionary[pdo_ind_map].SubEntry[0].Value);
            ODType Type = 0;

            pdoMSG.ID = System.Convert.ToUInt32(device.ObjectDictionary[pdo_ind].SubEntry[1].Value) & 0x7ff;
            pdoMSG.MsgType = MsgTypes.MSGTYPE_STANDARD;
            Debug.WriteLine("PDO CobId is : {0:X}", System.Convert.ToUInt32(device.ObjectDictionary[pdo_ind].SubEntry[1].Value));
            Debug.WriteLine("Number of objects mapped : {0:X}", mappedVariableCount);
            {
                while (i < mappedVariableCount)
                {
                    byte[] DestData = new byte[8];

                    // Each mapping word packs the index in bits 31-16, the subindex in bits 15-8
                    // and the length in bits in bits 7-0. For example, 0x60000108 maps index
                    // 0x6000, subindex 1, 8 bits.
                    intTemp = System.Convert.ToUInt32(device.ObjectDictionary[pdo_ind_map].SubEntry[i+1].Value);
                    Index = (UInt16)(intTemp >> 16);
                    SubIndex = (byte)(intTemp >> 8);
                    SizeInBits = intTemp & 0xFF;

                    // A zero-length mapping, or one that would go past 64 bits in total, is
                    // skipped and the next mapping is tried.
                    if (SizeInBits > 0 && (pdoSize + SizeInBits) <= maxPdoSize * 8)
                    {
                        // Rounds the bit count up to whole bytes: 8 bits gives 1 byte, and 12 bits
                        // gives 1 + (11 >> 3) = 2 bytes.
                        Size = 1 + ((SizeInBits - 1) >> 3);
                        Debug.WriteLine("got mapping parameter : {0:X}", intTemp);
                        Debug.WriteLine("at index : {0:X}", pdo_ind_map);
                        Debug.WriteLine("sub-index : {0:X}", i + 1);

                        // The access check is off, so mapped variables are read even without read
                        // permission.
                        if (GetODEntry(device,Index, SubIndex, ref DestData, ref Size, ref Type, 0, 0) != AbortCodes.OD_SUCCESSFUL)
                        {
                            Debug.WriteLine("Couldn't find mapped variable at index-subindex-size : {0:X}", intTemp);
                            return 0xFF;
                        }

                        // The destination byte offset is pdoSize >> 3 and the bit offset is
                        // pdoSize % 8. For example, after 12 bits the next variable starts at byte
                        // 1, bit 4.
                        CopyBits((byte)SizeInBits, DestData, 0, 0, 0, pdoMSG.Data, (byte)(pdoSize >> 3), (byte)(pdoSize % 8), 0);
                        pdoSize += SizeInBits;
                    }

                    i++;
                }
            }
            // Rounds the packed bit count up to whole bytes. For example, 12 bits gives 2 and 64
            // gives 8. With nothing packed, the unsigned subtraction wraps and the byte cast
            // yields 0.
            pdoMSG.MsgLen = (byte)(1 + ((pdoSize - 1) >> 3));
            Debug.WriteLine("End scan mapped variable");
            return 0;
        }

        /// <summary>
        /// Sends one event-driven transmit PDO unless csSDO is 0 or the inhibit flag (bit 0) is
        /// set. The frame is also skipped when it matches last_message in ID, length and data. It
        /// returns 1 only when the frame is handed to sendPdo.
        /// </summary>
        byte sendOnePDOevent(CanOpenDev device, byte pdoNum)
        {
            UInt16 pdo_ind;
            CanMsg PDOmsg = new CanMsg();
            UInt64 eventTimerValue;
            UInt64 inhibitTimerValue;
            if (device.ComState.csSDO == 0 || (device.PDOStatusList[pdoNum].transmit_type_parameter & 0x01) > 0)
            {
                return 0;
            }
            pdo_ind = (UInt16)(device.quickIndexFirst.PDO_TRS + pdoNum);
            {
                Debug.WriteLine("PDO is on EVENT. Trans type : {0:X}", System.Convert.ToByte(device.ObjectDictionary[pdo_ind].SubEntry[2].Value));
                if (buildPDO(device, pdoNum, PDOmsg) > 0)
                {
                    Debug.WriteLine("Couldn't build TPDO number : {0:X}", pdoNum);
                    return 0;
                }
                if (device.PDOStatusList[pdoNum].last_message.ID == PDOmsg.ID && device.PDOStatusList[pdoNum].last_message.MsgLen == PDOmsg.MsgLen && device.PDOStatusList[pdoNum].last_message.Data.SequenceEqual<byte>(PDOmsg.Data))
                {
                    return 0;
                }
                Debug.WriteLine("Changes TPDO number : {0:X}", pdoNum);
                // Subindex 5 holds the event timer in milliseconds and subindex 3 the inhibit
                // time, in 100-microsecond units in CANopen.
                eventTimerValue = System.Convert.ToUInt16(device.ObjectDictionary[pdo_ind].SubEntry[5].Value);
                inhibitTimerValue = System.Convert.ToUInt16(device.ObjectDictionary[pdo_ind].SubEntry[3].Value);

                if (eventTimerValue != 0)
                {
                    if (device.PDOStatusList[pdoNum].event_timer == null)
                    {
                        device.PDOStatusList[pdoNum].event_timer = new Timer();
                        device.PDOStatusList[pdoNum].event_timer.Elapsed += PDOEvent_timer_Elapsed;
                    }
                    // Each one-shot timer is created once per PDO with its handler attached, then
                    // re-armed on every send.
                    device.PDOStatusList[pdoNum].event_timer.AutoReset = false;
                    device.PDOStatusList[pdoNum].event_timer.Interval = eventTimerValue;
                    device.PDOStatusList[pdoNum].event_timer.Start();
                }
                if (inhibitTimerValue != 0)
                {
                    if (device.PDOStatusList[pdoNum].inhibit_timer == null)
                    {
                        device.PDOStatusList[pdoNum].inhibit_timer = new Timer();
                        device.PDOStatusList[pdoNum].inhibit_timer.Elapsed += PDOInhibit_timer_Elapsed;
                    }
                    device.PDOStatusList[pdoNum].inhibit_timer.AutoReset = false;
                    // Converts 100-microsecond units to milliseconds. For example, an inhibit time
                    // of 50 gives 5 ms.
                    device.PDOStatusList[pdoNum].inhibit_timer.Interval = inhibitTimerValue / 10.0;
                    device.PDOStatusList[pdoNum].inhibit_timer.Start();

                    // Setting bit 0 blocks further event sends of this PDO until the inhibit
                    // period ends.
                    device.PDOStatusList[pdoNum].transmit_type_parameter |= 1;
                }

                sendPdo(device, pdoNum, PDOmsg);
                return 1;
            }
        }

        /// <summary>
        /// Several PDOs share this handler, so the firing timer is matched by reference against
        /// each PDO's inhibit_timer. The first match's zero-based PDO number is passed to
        /// PDOInhibitTimerAlarm.
        /// </summary>
        void PDOInhibit_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            for (int pdo = 0; pdo < PDOStatusList.Count; pdo++)
            {
                if (PDOStatusList[pdo].inhibit_timer != null && PDOStatusList[pdo].inhibit_timer.Equals(sender))
                {
                    PDOInhibitTimerAlarm(this, (UInt32)pdo);
                    break;
                }
            }
        }
    }
}

using System;

#pragma warning disable 0647

namespace CanOpen
{
// ################ EventArgs class with CANMsg object (for CAN-Receive Thread)

public class CanMsgEventArgs : EventArgs
{
	//  Attributes
	public CanMsg msg;
}

/// <summary>
/// Class representing the CAN-Telegram-Structure.
/// </summary>
public class CanMsg // CAN-Message Structure
{
	//  Attributes
	public uint ID = 0;
	public MsgTypes MsgType = MsgTypes.MSGTYPE_STANDARD;
	/// <summary>
	/// Fixed 8-byte buffer; only the first MsgLen bytes are payload.
	/// </summary>
	public byte[] Data = new byte[8];
	/// <summary>
	/// Keep within 0 to 8, the size of Data.
	/// </summary>
	public byte MsgLen = 0;
}

} // namespace

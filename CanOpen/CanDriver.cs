/*
 * Abstracts a CAN adapter: initialise it, send frames, and receive frames through an event.
 */
using System;

namespace CanOpen
{
    public interface CanDriver
    {
        bool IsInitialized { get; set; }
        event EventHandler<CanMsgEventArgs> CanDataReceived;

        bool Init();
        bool Init(string channel, string baudRate);
        bool SendMsg(CanMsg MsgToSend);
    }
}

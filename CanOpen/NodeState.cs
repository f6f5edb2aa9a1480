/*
 * Defines node states, communication flags and CAN frame type bits used across CanOpen.
 */
using System;

namespace CanOpen
{
    public enum NodeState : int
    {
        Initialisation = 0x00,
        Disconnected = 0x01,
        Connecting = 0x02,
        /// <summary>
        /// Shares 0x02 with Connecting, so a received 0x02 matches both names.
        /// </summary>
        Preparing = 0x02,
        Stopped = 0x04,
        Operational = 0x05,
        Pre_operational = 0x7F,
        Unknown_state = 0x0F
    }

    public struct CommunicationState
    {
        public byte csBoot_Up;
        public byte csSDO;
        public byte csEmergency;
        public byte csSYNC;
        public byte csLifeGuard;
        public byte csPDO;
        public byte csLSS;
    }
    /// <summary>
    /// Bit values: RTR and EXTENDED may combine, and STANDARD means neither is set.
    /// </summary>
    [Flags]
    public enum MsgTypes : int
    {
        MSGTYPE_STANDARD = 0x00,
        MSGTYPE_RTR = 0x01,
        MSGTYPE_EXTENDED = 0x02,
        MSGTYPE_STATUS = 0x80,
    }
}

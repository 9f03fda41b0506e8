namespace TalriVia
{
    public enum PROTOCOL_STATE : byte
    {
        /// <summary>
        /// Zero is the default, so an unset state reads as idle; keep the order, since the byte
        /// values follow it.
        /// </summary>
        IDLE_PROTOCOL_STATE,
        DIALING_PROTOCOL_STATE,
        ANSWERING_PROTOCOL_STATE,
        TRANSMITTING_PROTOCOL_STATE,
        RECEIVING_PROTOCOL_STATE,
        PRE_MESSAGE_PROTOCOL_STATE,
        POST_MESSAGE_PROTOCOL_STATE,
        DISCONNECTING_PROTOCOL_STATE,
    }
}

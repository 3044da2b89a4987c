using System;

namespace Device
{
    /// <summary>
    /// Carries one link or packet layer event (TX done, RX timeout, ...) to the layer above.
    /// </summary>
    class CommsEventArgs : EventArgs
    {
        private Comms.CommsMessageType m_commsMsg;

        public CommsEventArgs(Comms.CommsMessageType type)
        {
            m_commsMsg = type;
        }

        public Comms.CommsMessageType CommsMsg
        {
            get { return m_commsMsg; }
        }
    }
}

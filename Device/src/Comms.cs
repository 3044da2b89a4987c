using System;

namespace Device
{
    /**
     *  @brief Comms  
     */
    class Comms
    {
        /// <summary>
        /// The link is static, so every Comms instance shares one open port; opening a port from
        /// any instance replaces the link used by all of them.
        /// </summary>
        protected static CommsLink m_port;
        
        public event EventHandler<CommsEventArgs>   OnCommsEvent;
        
        protected bool OpenPort(String port, int baud_rate)
        {
            // Port names are matched exactly and case-sensitively. Anything other than "USB", "TS"
            // or "CS" is taken as a serial port name.
            if (m_port != null)
            {
                m_port.CommsLinkEvent -= CommsLinkHandler;
                m_port.ClosePort();
            }
            if (port.Equals("USB"))
            {
                m_port = new UsbLink();
            }
            else  if (port.Equals("TS"))
            {
                m_port = new TerminalServerLink();
            }
            else if (port.Equals("CS"))
            {
                m_port = new CitrixLink();
            }
            else
            {
                m_port = new SerialLink();
            }

            // Removing the handler before adding it keeps it from being registered twice on the
            // same link object, which would raise every link event twice.
            m_port.CommsLinkEvent -= CommsLinkHandler;
            m_port.CommsLinkEvent += CommsLinkHandler;
            return m_port.OpenPort(port, baud_rate);
        }

        
        /*  @brief Close the port connection.
         *  @param None
         *  @returns None  
         */
        protected void ClosePort()
        {
            if (m_port != null)
            {
                m_port.ClosePort();
            }
        }

        /*  @brief Abort comms reader thread if it is busy waiting.
         *  @param None
         *  @returns None   
         */
        protected bool TerminateReader()
        {
            bool rc = false;

            if (m_port != null)
            {
                m_port.TerminateReader();
                rc = true;
            }

            return rc;
        }
       

        /*  @brief Start sending a buffer  
         *  @param [in] buf the bufer to send
         *  @param [in] len length of the buffer
         */
        protected bool Send(byte[] buf, int len)
        {
            // Returns false when no port has been opened. A true result only means the link
            // accepted the request; the outcome arrives later as a comms event.
            if (m_port != null && m_port.Send(buf, len))
            {
                return true;
            }
            return false;
        }

        /*  @brief Start receiving into a buffer.
         *  @param [out] buf receiving buffer  
         *  @param [in] len length of the buffer
         *  @param [in] timer receive timeout in ms, wait until received if set to -1.
         */

        protected bool Receive(byte[] buf, int OffSet, int len, int timer)
        {
            // A timer of -1 waits until data arrives. Completion is reported later through
            // CommsLinkHandler, not by this return value.
            if (m_port != null && m_port.Receive(buf, OffSet, len, timer))
            {
                return true;
            }
            return false;
        }

        /*  @brief The comms module must mask off these comms link events and
         *  convert them into device driver comms events.  
         */
        private void CommsLinkHandler(object sender, CommsEventArgs type)
        {
            if (OnCommsEvent != null)
            {
                OnCommsEvent(this, type);
            }
        }

        /// <summary>
        /// This throws NullReferenceException if it is called before OpenPort, because m_port is
        /// not checked here.
        /// </summary>
        public bool ClearBuffer()
        {
            return m_port.ClearOutBuffer();
        }
        
        /*  @brief Comms module event types.
        **  enum, which defines  async event types used with send and receive functions.
        */ 
        public enum CommsMessageType
        {
            COMMS_TX_DONE,
            COMMS_TX_TIMEOUT,
            COMMS_TX_ERROR,
            COMMS_TX_ABORT,
            COMMS_RX_DONE,
            COMMS_RX_TIMEOUT,
            COMMS_RX_ERROR,
            COMMS_RX_ABORT,
            COMMS_RX_TRUNCATED
        }
    }
}

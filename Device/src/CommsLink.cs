/*
 * Defines the default transport: every operation reports failure (false) or does nothing until a
 * derived link overrides it. Subclasses raise link events through the protected method, and Comms
 * subscribes to them.
 */
using System;

namespace Device
{
    /*!
     * @brief create CommsLink class, which implements SerialLink and TerminalServer_Link
     */

    class CommsLink
    {
        public event EventHandler<CommsEventArgs> CommsLinkEvent;

        protected virtual void OnCommsLinkEvent(CommsEventArgs type)
        {
            // Checking for null avoids a NullReferenceException when nothing has subscribed yet.
            if (CommsLinkEvent != null)
            {
                CommsLinkEvent(this, type);
            }
        }

        public virtual Boolean Send(byte[] buf, int len)
        {
            return false;
        }

        public virtual Boolean OpenPort(String port, int baud_rate)
        {
            return false;
        }

        public virtual void ClosePort()
        {

        }

        public virtual Boolean TerminateReader()
        {
            return false;
        }

        public virtual Boolean Receive(byte[] buf, int OffSet, int len, int timer)
        {
            return false;
        }

        public virtual Boolean IsOpen()
        {
            return false;
        }

        public virtual Boolean ClearOutBuffer()
        {
            return false;
        }
    }
}

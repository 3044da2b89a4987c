/*
 * Holds one live sample as two 16-bit values, volume and flow, each split into a signed high byte
 * and an unsigned low byte. GetVolume and GetFlow combine each pair and divide by 1000. Every
 * sample uses the same fixed time step of 0.012. Empty resets a point so it can be reused.
 */
using System;

namespace Device
{
    /// <summary>
    /// 
    /// </summary>
    [System.CLSCompliant(false)]
    public class SPLivePoint
    {
        /// <summary>
        /// The high bytes are signed, so each combined value spans -32768 to 32767 before scaling.
        /// </summary>
        sbyte m_volHigh;
        byte m_volLow;
        sbyte m_flowHigh;
        byte m_flowLow;

        /// <summary>
        /// 
        /// </summary>
        public sbyte VolHigh
        {
            get { return m_volHigh; }
            set { m_volHigh = value; }
        }

        /// <summary>
        /// 
        /// </summary>
        public byte VolLow
        {
            get { return m_volLow; }
            set { m_volLow = value; }
        }

        /// <summary>
        /// 
        /// </summary>
        public sbyte FlowHigh
        {
            get { return m_flowHigh; }
            set { m_flowHigh = value; }
        }

        // Flow low value
        public byte FlowLow
        {
            get { return m_flowLow; }
            set { m_flowLow = value; }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public float GetVolume()
        {
            // The high byte is scaled by 256 and the low byte is added. For example, high -1 and
            // low 24 give -256 + 24 = -232, which returns -0.232.
            return (float)(m_volHigh * 256 + m_volLow) / (float)1000.0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public float GetFlow()
        {
            return (float)(m_flowHigh * 256 + m_flowLow) / (float)1000.0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static float GetTime()
        {
            // This interval is constant per sample and does not depend on any instance state.
            return (float)0.012;
        }

        /// <summary>
        /// 
        /// </summary>
        public void Empty()
        {
            // Zeroing all four bytes makes both GetVolume and GetFlow return 0.
            m_volHigh = 0;
            m_volLow = 0;
            m_flowHigh = 0;
            m_flowLow = 0;
        }
    }
}

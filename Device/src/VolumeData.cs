using System;

namespace Device
{
    ///<summary>
    ///Defines the USB parameters for the spirometer
    ///</summary>
    class VolumeData 
    {

        private byte m_packetDescriptor;
        private byte m_timeBaseCounter;
        private byte m_packetState;
        private byte m_flowMsb;
        private byte m_flowLsb;
        private byte m_volMsb;
        private byte m_volLsb;
        private byte m_pressureMsb;
        private byte m_pressureLsb;
        private byte m_checksum;


        /*----------------------------------------------------------------------------------
        * PopulateLive( byte [] buf )
        * 
        * Populates the USB parameters for the vc and us live tests
        *----------------------------------------------------------------------------------*/
        public void PopulateLive( byte [] buf )
        {
            m_packetDescriptor  = buf[0];
            m_timeBaseCounter   = buf[1];
            m_packetState       = buf[2];
            m_flowMsb           = buf[3];
            m_flowLsb           = buf[4];
            m_volMsb            = buf[5];
            m_volLsb            = buf[6];
            m_pressureMsb       = buf[7];
            m_pressureLsb       = buf[8];
            m_checksum          = buf[9];  
        }

        /*----------------------------------------------------------------------------------
        * IsValid()
        * 
        * Calculates the packet checksum to verify if the packet obtained is the same as 
        * the one present in the packet.
        *----------------------------------------------------------------------------------*/
        public bool IsValid()
        {
             // A zero checksum is always rejected, even when the byte sum is itself 0 mod 256.
             if( m_checksum == 0x00 )
                 return false;

             byte checksum = 0x00;
             // The nine bytes are summed and the byte cast keeps the result mod 256. For example,
             // bytes summing to 0x1A3 must carry checksum 0xA3.
             checksum  = (byte)( m_packetDescriptor + m_timeBaseCounter + m_packetState + m_flowMsb +
                     m_flowLsb + m_volMsb + m_volLsb + m_pressureMsb + m_pressureLsb );
             if ( checksum == m_checksum && m_packetDescriptor == 'V' )
                 return true;
             else 
                 return false;
        }
        
        /*--------------------------------------------------------
        * CalculateFlow()
        * 
        * Obtains the flow value from the USB Buffer.
        *--------------------------------------------------------*/
        public float CalculateFlow()
        {
            // Big-endian signed 16-bit value in thousandths. For example, 0xFF 0x38 gives -200,
            // which is -0.2.
            return (float)( (short) ( ( m_flowMsb << 8 ) |  m_flowLsb )/1000f );
        }

        /*--------------------------------------------------------
        * CalculateVolume()
        * 
        * Obtains the volume value from the USB Buffer.
        *--------------------------------------------------------*/
        public float CalculateVolume()
        {
            return (float)((short)( (m_volMsb << 8 ) | m_volLsb)/1000f);
        }

        /*--------------------------------------------------------
        * GetFlow()
        * 
        * Obtains the flow value from the USB Buffer.
        *--------------------------------------------------------*/
        public short GetFlow()
        {
            return (short)((m_flowMsb << 8) | m_flowLsb);
        }

        /*--------------------------------------------------------
        * GetVolume()
        * 
        * Obtains the volume value from the USB Buffer.
        *--------------------------------------------------------*/
        public short GetVolume()
        {
            // The sign is flipped here, unlike CalculateVolume. For example, 0x00 0x64 gives -100.
            return (short)(-((m_volMsb<< 8) | m_volLsb));
        }

        /*--------------------------------------------------------
        * GetTimeBaseCounter()
        * 
        * Obtains the time base counter from the USB Buffer.
        *--------------------------------------------------------*/
        public byte GetTimeBaseCounter()
        {
            return m_timeBaseCounter;
        }
        
        /*--------------------------------------------------------
        * LongFlowVol()
        * 
        * Converts byte data to long
        *--------------------------------------------------------*/
        public long LongFlowVol()
        {
            // Flow bytes fill the top half and volume bytes the bottom. The int is built first, so
            // a flow MSB of 0x80 or more yields a negative long.
            return (long)((m_flowMsb << 24) | (m_flowLsb << 16) |(m_volMsb << 8) | m_volLsb);
        }

    }
}

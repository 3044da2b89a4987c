namespace Device
{
    // -----------------------------------------------------------------------------
    // LiveDataPoint
    // -----------------------------------------------------------------------------
    class SpiroProLiveData
    {
        #region Members
        byte Sig;                 /* Generation flags */
        byte F_Num;               /* Sequence number */
        byte H_Flo;               /* Flow value high byte */
        byte L_Flo;               /* Flow value low byte */
        byte H_Vol;               /* Volume value high byte */
        byte L_Vol;               /* Volume value low byte */
        byte CHK;                 /* Checksum */

        #endregion

        /// <summary>
        /// Requires at least 7 bytes: flags, sequence, flow high and low, volume high and low, and
        /// checksum.
        /// </summary>
        public void populateLive(byte[] buf)
        {
            Sig = buf[0];
            F_Num = buf[1];
            H_Flo = buf[2];
            L_Flo = buf[3];
            H_Vol = buf[4];
            L_Vol = buf[5];
            CHK = buf[6];
        }

        /// <summary>
        ///  Calculates the checksum
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            byte bTempCheckSum = 0;
            // An 8-bit sum of the six data bytes that wraps on overflow, for example 0xF0+0x20
            // gives 0x10.
            bTempCheckSum = (byte)(Sig + F_Num + H_Flo + L_Flo + H_Vol + L_Vol);
            if (bTempCheckSum == CHK)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Simply added in any potential packets that need to be sent out, in this case the DR_STOP_TEST
        /// </summary>
        /// <returns></returns>
        public bool EndMeasurement()
        {
            // Returns false only for the 0xFF flag with sequence bit 0x10 clear.
            if ((Sig == 0xFF) && ((F_Num & (byte)0x10) == 0))
                return false;
            return true;
        }

        /// <summary>
        /// Returns the volume 
        /// </summary>
        /// <returns></returns>
        public short GetVolume()
        {
            // The "low" byte is the most significant byte here. The value is stored with a 32768
            // offset, so 0x8000 means 0 and 0x7FFF means -1.
            ushort unV = (ushort)((L_Vol << 8) | (H_Vol));
            short newTempVol = (short)(unV - 32768);
            return newTempVol;
        }

        /// <summary>
        /// Returns the flow
        /// </summary>
        /// <returns></returns>
        public short GetFlow()
        {
            // The top bit of L_Flo is the sign and the low 15 bits are the size; a clear sign bit
            // means negative flow.
            short tmp_Flo = (short)(((L_Flo << 8) | (H_Flo)) & 32767);
            if ((L_Flo & 128) == 0)
            {
                tmp_Flo = (short)(-tmp_Flo);
            }

            return tmp_Flo;
        }

        /// <summary>
        /// Checks to see if the test has been aborted or simply ended
        /// </summary>
        /// <returns>returns true if exam ended, false if test aborted</returns>
        public bool TestAborted()
        {
            // A set 0x20 bit in the sequence byte means true.
            if ((F_Num & (byte)0x20) == 0)
                return false;
            else
                return true;
        }
    }
}

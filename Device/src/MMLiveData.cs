namespace Device
{
	/// <summary>
	/// This class is capable of processing LiveData from any of the 
	/// fenvoro range of devices.
	/// </summary>
	internal class MMLiveData
	{
		#region Command codes
		// In a command frame the low volume byte holds one of these codes.
		public const byte CMD_INIT_OK = 0;
		public const byte CMD_FLO_HI = 1;
		public const byte FLOWLOWRESPONSE = 2;  // the low flow byte is the new sample period in ms
		public const byte CMD_FLO_LO = FLOWLOWRESPONSE;
		public const byte ENDOFSIGNALS = 5;     // tidal breathing is stable
		public const byte CMD_TIDAL_ACQUIRED = ENDOFSIGNALS;
		public const byte LIVECOMPLETE = 0xFF;  // streaming has ended; the results follow
		public const byte CMD_TEST_DONE = LIVECOMPLETE;
		#endregion

		#region Data types
		// Volume
		public sbyte Vol_High;
		public byte Vol_Low;
		
		// Flow
		public sbyte Flo_High;
		public byte Flo_Low;
		#endregion

		public void PopulateLive(byte[] buf)
		{
			Vol_High = (sbyte)buf[0];
			Vol_Low = buf[1];
			Flo_High = (sbyte)buf[2];
			Flo_Low = buf[3];
		}

		public bool IsValid()
		{
			// A high volume byte of 0x7F marks a command frame, not a measurement.
			return (Vol_High == 0x7F) ? false : true;
		}

		public byte GetCommand()
		{
			if (IsValid())
			{
				return 0x7e;
			}
			// In a command frame the low volume byte holds the command code.
			return Vol_Low;
		}
		
		public float GetVolume()
		{
			if (IsValid())
			{
				// Volume and flow are signed big-endian values in thousandths: 0x01,0x2C gives
				// 300, which is 0.3.
				return (float)(Vol_High*256 + Vol_Low)/1000;
			}
			return 0;
		}
		
		public float GetFlow()
		{
			if (IsValid())
			{
				return (float)(Flo_High*256 + Flo_Low)/1000;
			}
			return 0;
		}

		public float GetTime(short period)
		{
			if (IsValid())
			{
				return (float)period/1000;
			}
			return 0;
		}
	}
}

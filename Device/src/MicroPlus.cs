/*
 * Decodes seven-byte live flow packets for the Micro Plus device. PopulateLive must be called
 * first, because IsValid and GetFlow only read the fields it fills. MicroPlus itself only reports
 * a fixed capability mask and its device details.
 */
namespace Device
{
	using System;

	internal class FlowData
	{

		private byte m_packetDescriptor;

		private byte m_timeBaseCounter;

		private sbyte m_flowMsb;
		private byte m_flowLsb;

		private byte m_temperatureMsb;
		private byte m_temperatureLsb;

		private byte m_checksum;

		public void PopulateLive(byte[] buf)
		{
			this.m_packetDescriptor = buf[0];

			this.m_timeBaseCounter = buf[1];

			this.m_flowMsb = (sbyte)buf[2];
			this.m_flowLsb = buf[3];

			this.m_temperatureMsb = buf[4];
			this.m_temperatureLsb = buf[5];

			this.m_checksum = buf[6];
		}

		/// <summary>
		/// A zero checksum is always rejected. Otherwise the checksum must equal the low byte of
		/// the sum of the first six bytes, and the descriptor must be 0x46.
		/// </summary>
		public bool IsValid()
		{
			if ( m_checksum == 0 )
			{
				return false;
			}

			byte comparator = 0;

			comparator = (byte)( this.m_packetDescriptor + this.m_timeBaseCounter + this.m_flowMsb + this.m_flowLsb +
				this.m_temperatureMsb + this.m_temperatureLsb   );

			if ( (byte)( comparator )   == m_checksum  && this.m_packetDescriptor == 0x46 )
			{
				return true;
			}

			return false;
		}

		public float GetFlow()
		{
			// The sign-extended MSB keeps flow signed, so 0xFF,0x38 gives -200, which is -0.2.
			return ( ( this.m_flowMsb<<8 | this.m_flowLsb ) / 1000f );
		}
	};

	internal class MicroPlus : FenvoRo
	{
		/// <summary>
		/// Gets the capabilities.
		/// </summary>
		public override ulong GetCapabilities()
		{
			// Return...
			return 0xA8;
		}

		/// <summary>
		/// Devices the details.
		/// </summary>
		public override Object[] DeviceDetails(string firmwareVersion)
		{
			// Create our deviceDetails array...
			Object[] deviceDetails;

			// Create the return value with the correct values...
			deviceDetails = new Object[] { DeviceFactory.EDeviceType.DT_MICROPLUS, "Micro Plus", firmwareVersion.TrimEnd(']') };

			// Return...
			return deviceDetails;
		}
	}
}

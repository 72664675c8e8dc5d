/*
 * Interprets a controller status reply by fixed byte offsets that follow the command byte. The
 * enum places ProductIDAndVersion at 23, Version at 24 and Configuration at 25. ControllerType
 * maps the high nibble of byte 23 to a model name. FirmwareVersion builds a major.minor string
 * from nibbles. Configuration returns one character only when the buffer is long enough to hold
 * it.
 */
using System;

namespace Linear.AccessBase.FirmwareUpdate
{
	/// <summary>
	/// Inherited classe for decoding packets 
	/// </summary>
	public class NetPacketStatus : NetPacket
	{
		private enum PanelTypes
		{
						AE_1000 =  0,
						AM_3,
						AE_2000,
						NUMBER_OF_PANELS
		}

		private enum StatusPacketIndex
		{
			ChACITFlags = 6,
			ChBCITFlags,
			ChCCITFlags,
			ChDCITFlags,
			SuperviseFlags0,
			SuperviseFlags1,
			SuperviseFlags2,
			SuperviseFlags3,
			System,
			PacketCount0,
			PacketCount1,
			PacketCount2,
			PacketCount3,
			PacketErrors0,
			PacketErrors1,
			PacketErrors2,
			PacketErrors3,
			ProductIDAndVersion,
			Version,
			Configuration 			
		}


		public NetPacketStatus(byte[] buff) : base(buff)
		{
		} 

		/// <summary>
		/// Only high nibbles 0, 1 and 2 are recognised; any other value returns the invalid text.
		/// </summary>
		public string ControllerType
		{
			get
			{
				NetPacketStatus.PanelTypes nControllerType =(NetPacketStatus.PanelTypes) (_buffPacket[(int) StatusPacketIndex.ProductIDAndVersion] >> 4);
				switch(nControllerType)

				{
					case PanelTypes.AE_1000:	return "AE-1000";
					case PanelTypes.AM_3:	return "AM3";
					case PanelTypes.AE_2000:	return "AE-2000";
					default: return "Invalid controller type";
				}
			}
		}

		/// <summary>
		/// Each nibble becomes '0' plus its value. Byte 23 = 0x13 and byte 24 = 0x45 give "3.45";
		/// nibbles above 9 produce characters after '9', such as ':'.
		/// </summary>
		public string FirmwareVersion
		{
			get
			{
				string strVersion;
				
				strVersion = "";
				strVersion = strVersion + (char) ((_buffPacket[(int) StatusPacketIndex.ProductIDAndVersion] & 0x0f) + '0'); 
				strVersion = strVersion + '.';
				strVersion = strVersion + (char) (((_buffPacket[(int) StatusPacketIndex.Version] & 0xf0) >> 4) + '0');
				strVersion = strVersion + (char) ((_buffPacket[(int) StatusPacketIndex.Version] & 0x0f) + '0');
				return strVersion;
			}
		}

		public string Configuration
		{
			get
			{
				// The configuration byte must lie before the two CRC bytes. Length - 2 > 25 needs
				// at least 28 bytes; a 27-byte reply gives "N/A".
				if(_buffPacket.Length - 2 > (int) StatusPacketIndex.Configuration)
					return ((char)_buffPacket[(int) StatusPacketIndex.Configuration]).ToString();
				return "N/A";
			}
		}
	}
}

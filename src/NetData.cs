/*
 * Builds outgoing controller packets as byte arrays. Each public Get method assembles a
 * command-specific body and passes it to FramePacket. FramePacket adds a two-byte header, a 16-bit
 * length, a combined net/node byte and the command code, then AddCRC writes a checksum into the
 * last two bytes. GetNodeProgram cuts one block from a firmware image, run-length compresses it
 * when that makes it shorter, and marks compression by setting the command's top bit. CheckCRC
 * recomputes the same checksum so derived packet classes can validate replies.
 */
using System;


namespace Linear.AccessBase.FirmwareUpdate
{
	/// <summary>
	/// Collection of static functions aimed at building comunications buffers
	/// </summary>
	public class NetData
	{
		#region Enumerations

		/// <summary>
		/// Values count up from 1, so CommandPutFlash is 7. The value goes into the Command byte,
		/// and GetNodeProgram ORs in 0x80 for compressed flash data (0x87).
		/// </summary>
		public enum NetCommands
		{
			CommandPassword = 0x01,
			CommandPollStatus,
			CommandPollFlash,
			CommandPollLog,
			CommandCommand,
			CommandTime,
			CommandPutFlash,
			CommandEvent,
			CommandStatus,
			CommandFlashData,
			CommandLogData,
			CommandAck,
			CommandNak,
			CommandUnUsed1,
			CommandUnUsed2,
			CommandMasterData
		}

		/// <summary>
		/// Byte offsets within a framed packet; the body always begins at offset 6.
		/// </summary>
		public enum PacketIndex
		{
			Header = 0,
			HeaderInverted,
			LengthHigh,
			LengthLow,
			NetNode,
			Command,
			FirstDataByte
		}

		private enum CommandTypes : byte
		{
			NODE_CONTROL = 0x01,
			COMMAND      = 0x02,
			CONTROL      = 0x03,
			DATA         = 0x04
		}

		private enum DataClasses
		{
			CLASS_COMMON_DATA = 0,
			CLASS_CARD_HOLDERS = 1,
			CLASS_DIRECTORY_CODES = 2,
			CLASS_BLOCK_XMITTERS = 3,
			CLASS_BLOCK_CARDS = 4,
			CLASS_KEY_CODES = 5,
			CLASS_INDIVIDUAL_XMITTERS = 6,
			CLASS_INDIVIDUAL_CARDS = 7,
			CLASS_PHONE_MSG_CONTEXT = 8,
			CLASS_EVENT_LOG = 9,
			CLASS_FIRMWARE_UPDATE = 10
		}

		#endregion

		#region Constructors


		public NetData()
		{
		}

		/// <summary>
		/// The password is stored reversed in a fixed 8-byte body, zero-padded at the high indices.
		/// For "abc" the body is 'c','b','a',0,0,0,0,0. Only the last 8 characters of a longer
		/// password are kept, and each char is truncated to its low byte.
		/// </summary>
		public static byte[] GetLogin(string strPassword, int nNet, int nNode)
		{
			byte[] buffer = new byte[PasswordLength];

			for(int j= PasswordLength - 1; j >= 0; j--)
			{
				if(j >= strPassword.Length)
					buffer[j] = 0;
				else
					buffer[j] = (byte) strPassword[strPassword.Length - 1 - j];
			}
			return FramePacket(NetData.NetCommands.CommandPassword, nNet, nNode, buffer);
		}

		/// <summary>
		/// With an empty body the framed packet is 8 bytes: header 2, length 2, net/node, command
		/// and CRC 2.
		/// </summary>
		public static byte[] GetPollStatus(int nNet, int nNode)
		{
			byte[] buff = new byte[0];

			return FramePacket(NetData.NetCommands.CommandPollStatus, nNet, nNode, buff);
		}

		public static byte[] GetNodeSoftReset(int nNet, int nNode)
		{
			// 0x80 >> 4 evaluates to 0x08.
			byte NC_SOFT_RESET = 0x80 >> 4;
			byte[] buff = new byte[CommandLength];

			buff[0] = UPDATE_NODE_CONTROL_FLAGS;
			buff[1] = NC_SOFT_RESET;
			for(int i=2;i<CommandLength;i++)
				buff[i] = 0x00;
			return FramePacket(NetData.NetCommands.CommandCommand, nNet, nNode, buff);
		}

		public static byte[] GetNodeLockout(int nNet, int nNode)
		{
			byte NC_CONTROLLER_LOCKOUT = 32;
			byte[] buff = new byte[CommandLength];

			buff[0] = UPDATE_NODE_CONTROL_FLAGS;
			buff[1] = NC_CONTROLLER_LOCKOUT;
			for(int i=2;i<CommandLength;i++)
				buff[i] = 0x00;
			return FramePacket(NetData.NetCommands.CommandCommand, nNet, nNode, buff);
		}

		/// <summary>
		/// Block nBlock starts at offset nBlock * nBlockSize in the image; Array.Copy throws if
		/// that block runs past the end of the buffer. The output buffer is twice the block size to
		/// leave room for literal runs, which add one count byte per run. For example, 256
		/// identical bytes compress to 127,x,127,x,2,x (6 bytes), so the packet is sent compressed
		/// with command 0x87.
		/// </summary>
		public static byte[] GetNodeProgram(int nNet, int nNode, byte[] buffer, int nBlock, int nBlockSize)
		{
			byte[] buff = new byte[nBlockSize];
			Array.Copy(buffer, nBlock * nBlockSize, buff, 0, nBlockSize);

			byte[] buffOutput = new byte[nBlockSize * 2];

			int nOutputLength = Compress(buffOutput, buff, (uint) buff.Length);
			NetData.NetCommands command = NetData.NetCommands.CommandPutFlash;
			bool bCompress = false;
			// Compression is used only when strictly smaller; an equal length sends the raw block.
			if(nOutputLength < nBlockSize)
			{
				buffer = buffOutput;
				command |= (NetData.NetCommands) 0x80;
				bCompress = true;
			}
			else
				buffer = buff; 

			byte[] buffBuild;
			if(bCompress == true)
				buffBuild = new byte[nOutputLength + 5];
			else
				buffBuild = new byte[nBlockSize  + 5];

			// The body prefix is the firmware-update data class, the block number big-endian, then
			// nBlockSize big-endian. This size field is always the uncompressed block size, even
			// when the data after it is compressed.
			buffBuild[0] = (byte) DataClasses.CLASS_FIRMWARE_UPDATE;
			buffBuild[1] = (byte) (nBlock >> 8);
			buffBuild[2] = (byte) nBlock;
			buffBuild[3] = (byte) (nBlockSize >> 8);
			buffBuild[4] = (byte) nBlockSize; 
			if(bCompress == true)
				Array.Copy(buffer, 0, buffBuild, 5, nOutputLength);
			else
				Array.Copy(buffer, 0, buffBuild, 5, nBlockSize);

			return FramePacket(command, nNet, nNode, buffBuild);		
		}

		/// <summary>
		/// Run-length encodes the input. A run of 2 to 127 equal bytes becomes a count byte and the
		/// value. Other bytes become a negative count byte followed by that many literals. Example:
		/// A A A B C gives 03 'A' FE 'B' 'C', where FE is -2 and i-x = 3-5. A literal scan stops at
		/// a byte equal to the two before it. The backup loop then steps back to where that run
		/// starts, so a lone pair can stay inside a literal run.
		/// </summary>
		private static int Compress(byte[] pucOutput, byte[] pucInput, uint unInputLength)
		{
			int i = 0;
			int x, j;
			int nOutLength = 0;
			while( i < unInputLength )
			{
				x = i;
				byte cCurrentChar = pucInput[ x++ ];
 
				// count how many of the next characters are the same
				while( ( x < unInputLength ) && ( (x - i) < 127) &&  ( pucInput[x] == cCurrentChar ) )
					x++;

				if( ( x - i ) == 1 )
				{
					// this is not a repeated char, so scan until we find the next repeated char or until we have 127 chars
					while( ( x < unInputLength ) && ( x - i < 127 ) &&
						( ( pucInput[ x ] != pucInput[ x - 1 ] ) ||
						( ( x > 1 ) && ( pucInput[ x ] != pucInput[ x - 2 ] ) ) ) )
						x++;

					// next char is a repeater, so back up at the frist sign we see it
					while( ( x < unInputLength ) && ( pucInput[ x ] == pucInput[ x - 1 ] ) )
						x--;

					// a negative count marks a run of literal bytes
					pucOutput[nOutLength++] = (byte) (i - x);

					for( j = i; j < x; j++ )
						pucOutput[nOutLength++] = pucInput[j];
				}
				else
				{
					pucOutput[nOutLength++] = (byte) (x - i);
					pucOutput[nOutLength++] = cCurrentChar;
				}

				i = x;  
			}

			return nOutLength;
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// nPacketSize counts the net/node byte, the command byte, the body and the two CRC bytes
		/// (body + 4). The array adds 4 more for the header and length bytes, so an 8-byte login
		/// body gives length 12 in a 16-byte packet.
		/// </summary>
		private static byte[] FramePacket(NetData.NetCommands command, int nNet, int nNode, byte[] body)

		{
			int  nPacketSize = body.Length  + 4;
			byte[] packetBuilding = new byte[nPacketSize + 4];


			packetBuilding[(int) PacketIndex.Header] = PacketHeader;
			packetBuilding[(int) PacketIndex.HeaderInverted] = (byte) (~PacketHeader);
			packetBuilding[(int) PacketIndex.LengthHigh] = (byte) (nPacketSize >> 8);
			packetBuilding[(int) PacketIndex.LengthLow] = (byte) nPacketSize;
			// The net goes in the high nibble and the node in the low nibble. The node is not
			// masked, so only values 0–15 keep the two fields apart.
			packetBuilding[(int) PacketIndex.NetNode] = (byte) ((nNet << 4) | nNode);
			packetBuilding[(int) PacketIndex.Command] = (byte) command;

			body.CopyTo(packetBuilding, (int) PacketIndex.FirstDataByte);

			// This must run last, because the checksum covers the bytes already written.
			AddCRC(packetBuilding);

			return packetBuilding;
		}

		private static void AddCRC(byte[] packet)
		{
			int crc;

			crc = CalculateCRC(packet);
			packet[packet.Length - 2]	= (byte) (crc >> 8);
			packet[packet.Length - 1]	= (byte) (crc);
		}

		protected static bool CheckCRC(byte[] packet)
		{
			int crc;

			crc = CalculateCRC(packet);
			if(packet[packet.Length - 2] == (byte) (crc >> 8) && packet[packet.Length - 1] == (byte) (crc))
				return(true);
			return(false);
		}

		/// <summary>
		/// Covers bytes from index 4 (net/node) up to but not including the final two CRC bytes, so
		/// the header and length are excluded. The 16-bit running value starts at 0 and each byte
		/// is mixed in with the shifts below. The result is written and compared high byte first.
		/// </summary>
		private static int CalculateCRC(byte[] packet)
		{
			ushort running_crc, temp;
			ushort i;

			running_crc = 0;
			for(i = 4 ;i < packet.Length - 2;i++)
			{
				temp = (ushort) (packet[i] ^ (0xFF & running_crc));
				temp ^= (ushort) (0xFF & (temp << 4)); 
				running_crc = (ushort) ((running_crc >> 8) ^ (temp<<8) ^ (temp<<3) ^ (temp>>4));
			}
			return(running_crc);
		} 
		
		#endregion // Protected Methods

		#region Protected Members

	
		/// <summary>
		/// The second header byte is its complement, 0xA5.
		/// </summary>
		public static byte	PacketHeader = 0x5a;
		private static int PasswordLength = 8;
		private static int CommandLength = 6;
		// Node Control Command Flags
		private const byte UPDATE_NODE_CONTROL_FLAGS						= 0x01;
		

		#endregion // Protected Members
	}
}

/*
 * Wraps a received byte buffer and validates it once, in the constructor. An empty buffer, a short
 * buffer or a bad header, and a checksum mismatch each set their own error text and make
 * IsPacketValid false. PacketType reads the command byte, and derived classes read fields from the
 * protected buffer.
 */
namespace Linear.AccessBase.FirmwareUpdate
{
	/// <summary>
	/// A packet of network communications that includes header and CRC
	/// </summary>
	public class NetPacket : NetData
	{
		#region Constructors

		public	NetPacket(byte[] buff)
		{
			_buffPacket = buff;
			_strError = "";
			_bGoodPacket = this.DecodePacket();
		} 

		#endregion // Constructors

		#region Public Methods

		public bool DecodePacket()
		{
			if(    _buffPacket.Length == 0)
			{
				_strError = "No response from controller";
				return false;
			}

			// The length check comes first so the header indices are not read from a buffer that
			// is too short.
			if (_buffPacket.Length < 5 || _buffPacket[(int) PacketIndex.Header] != NetData.PacketHeader || _buffPacket[(int) PacketIndex.HeaderInverted] != (byte) ~NetData.PacketHeader)
			{
				_strError = "Packet format error";
				return false;
			}

			// Compares the last two bytes with the checksum computed over index 4 up to the CRC.
			if(!NetData.CheckCRC(_buffPacket))
			{
				_strError = "Packet CRC error";
				return false;
			}
			return true;
		} 

		#endregion // Public Methods

		#region Public Properties

		public string ErrorDescription
		{ get { return _strError; } }

		public bool IsPacketValid
		{ get { return _bGoodPacket; } }

		/// <summary>
		/// Reads offset 5 without checking IsPacketValid or the buffer length.
		/// </summary>
		public NetData.NetCommands PacketType
		{ get {	return(NetData.NetCommands) _buffPacket[(int) PacketIndex.Command]; } }

		#endregion // Public Properties

		#region Protected Members

		protected byte[] _buffPacket;
		private string _strError;
		private bool _bGoodPacket;

		#endregion // Protected Members
	}
}

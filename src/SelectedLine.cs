/*
 * Describes the connection chosen for a controller. The base class holds a display name, password,
 * net and node. LineModem adds a modem index and phone number, and LineComPort builds its name
 * from the port number. ToString returns the name, so string concatenation such as "Opening " +
 * line shows it.
 */
namespace Linear.AccessBase.FirmwareUpdate
{
	public class SelectedLine
	{
		public SelectedLine(string strLineName)
		{
			_strLineName = strLineName;
		}


		public override string ToString()
		{
			return _strLineName;
		}
		public string Password
		{
			get { return _strPassword; }
			set { _strPassword = value; }
		}

		public int Net
		{
			get { return _nNet; }
			set { _nNet= value; }
		}

		public int Node
		{
			get { return _nNode; }
			set { _nNode = value; }
		}

		private string _strLineName;
		private string _strPassword;
		private int _nNet;
		private int _nNode;
	}

	public class LineModem : SelectedLine
	{
		public LineModem(string strLineName, int nModemIndex) : base(strLineName)
		{
			_nModemIndex = nModemIndex;
		}

		public string PhoneNumber
		{
			get { return _strPhoneNumber; }
			set {_strPhoneNumber = value; }
		}

		public int ModemIndex
		{
			get {return _nModemIndex;}
		}

		private int _nModemIndex;
		private string _strPhoneNumber;
	}

	public class LineComPort : SelectedLine
	{
		/// <summary>
		/// Port 3 is named "COM3".
		/// </summary>
		public LineComPort(int nComport) : base("COM" + nComport)
		{
			_nComport = nComport;
			
		}

		public int  COMPortNumber
		{
			get {return _nComport;}
		}

		private int _nComport;
	}
}

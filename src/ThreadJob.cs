/*
 * Defines jobs that run on WorkerThread. The ThreadJob base wires serial-port event delegates, and
 * only port errors are forwarded to the parent as text lines. ThreadJobConnectToController either
 * dials through modem.dll or opens a serial port at 38400 baud, 8 data bits, no parity, one stop
 * bit. It then hands the connection to a Programmer and calls Process until IsDone, reporting
 * outcomes through FireResultEvent, and finishes with CloseAll. On the modem path, the connection
 * is marked from an asynchronous callback when the modem reports online.
 */
using System;
using SerialPorts;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Linear.AccessBase.FirmwareUpdate
{
	/// <summary>
	/// Abstract base class for all worker thread jobs 
	/// </summary>
	public abstract class ThreadJob
	{
		#region Abstract base classes and constructor

		public abstract void ExecuteJob();

		protected ThreadJob(WorkerThread workerParent, WorkerThread.THREAD_JOBS JobType)
		{
			_JobType = JobType;
			_workerParent = workerParent;

			_eventsPort.Error = new StrnFunc(OnError);
			_eventsPort.RxChar = new ByteFunc(OnRecvI);

			_eventsPort.CtsSig = new BoolFunc( OnCts ); 
			_eventsPort.DsrSig = new BoolFunc( OnDsr ); 
			_eventsPort.RlsdSig = new BoolFunc( OnRlsd ); 
			_eventsPort.RingSig = new BoolFunc( OnRing );
		}
		public WorkerThread.THREAD_JOBS JobType { get { return _JobType; } }


		#endregion // Abstract base classes and constructor
		#region Data Members

		private readonly WorkerThread.THREAD_JOBS _JobType;
		protected WorkerThread _workerParent;
		protected WithEvents _eventsPort;

		#endregion // Data Members

		#region Protected common call back functions

		/// <summary>
		/// Posts the fault as a new line with the default Update status.
		/// </summary>
		internal void OnError(string fault)
		{
			_workerParent.FireResultEvent(new ThreadResultString(fault, ThreadResultString.Action.AddNewLine));
		}

		/// <summary>
		/// These handlers, including the receive handler below, ignore their input.
		/// </summary>
		internal void OnCts(bool cts) { }

		internal void OnDsr(bool dsr) { }

		internal void OnRlsd(bool rlsd) { }

		internal void OnRing(bool ring) { }

		internal void OnRecvI(byte[] b) { }

		 
		#endregion Protected common call back functions
	}



	public class ThreadJobConnectToController : ThreadJob
	{
		#region Modem call back 

		[DllImport("modem.dll")]
		public static extern bool DialCall(string strPhoneNumber, int nModemIndex);
		public delegate void DelegateModemCallBack();
		[DllImport("modem.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetModemCallBack(DelegateModemCallBack pDelegate);
		/// <summary>
		/// Held in a static field so the delegate handed to modem.dll stays reachable. Each new
		/// instance's constructor replaces it.
		/// </summary>
		public static DelegateModemCallBack _DelegateModemCallBack;

		[DllImport("modem.dll")]
		public static extern IntPtr GetModemResult();	// IntPtr: the library keeps the buffer
		[DllImport("modem.dll")]
		public static extern bool HangupCall();
		#endregion // Modem call back

		private SelectedLine _selectedLine;
		private SelectedFirmwareUpdate _selectedFirmwareUpdate;
		private Programmer _programmer;

		public ThreadJobConnectToController(WorkerThread workerParent, SelectedLine selectedLine) : base(workerParent, WorkerThread.THREAD_JOBS.JOB_CONNECT_TO_CONTROLLER)
		{
			_selectedLine = selectedLine;
			_selectedFirmwareUpdate = new SelectedFirmwareUpdate();
			_DelegateModemCallBack = new DelegateModemCallBack(this.ModemCallBack); 
			_programmer = new Programmer(ref _workerParent, ref _selectedLine, ref _selectedFirmwareUpdate);
		}
		/// <summary>
		/// Closes the Programmer's serial port when it has one, and always hangs up the modem.
		/// </summary>
		public void Close()
		{
			if(_programmer._serialPort != null)
				_programmer._serialPort.Close();
			HangupCall();
		}
		/// <summary>
		/// Reads the library's result text as an ANSI string. An error result is reported with
		/// Error status and any other with Update. An online result marks the Programmer connected.
		/// </summary>
		public void ModemCallBack()
		{
			ModemResult modemResult = new ModemResult(Marshal.PtrToStringAnsi(GetModemResult()));

			ThreadResult.ResultStatus resultStatus;
			if(modemResult.Error == true)
				resultStatus = ThreadResult.ResultStatus.Error;
			else
				resultStatus = ThreadResult.ResultStatus.Update;
			_workerParent.FireResultEvent(new ThreadResultString(modemResult.ToString(), ThreadResultString.Action.AddNewLine, resultStatus));
			if(modemResult.IsOnline == true)
				_programmer.IsConnected = true;
		}

		public override void ExecuteJob()
		{
			// Only an object whose runtime type is exactly LineModem takes the modem branch; any
			// other line is cast to LineComPort.
			if(_selectedLine.GetType().Name.Equals("LineModem"))
			{
				LineModem modem = (LineModem) _selectedLine;
				
				_workerParent.FireResultEvent(new ThreadResultString("Opening Modem...", ThreadResultString.Action.AddNewLine));

				// Any earlier call is hung up before the callback is registered and the number
				// dialled. DialCall's return value is not checked.
				HangupCall();
				SetModemCallBack(_DelegateModemCallBack);
				DialCall(modem.PhoneNumber, modem.ModemIndex);
			}
			else
			{
				LineComPort lineComPort = (LineComPort) _selectedLine;

				_workerParent.FireResultEvent(new ThreadResultString("Opening " + lineComPort + "...", ThreadResultString.Action.AddNewLine));
				SerialPort serialPort = new SerialPort(_eventsPort, lineComPort.COMPortNumber);
				serialPort.Cnfg.BaudRate = LineSpeed.B38400;
				serialPort.Cnfg.Parity = Parity.NONE;
				serialPort.Cnfg.DataBits = ByteSize.EIGHTBITS;
				serialPort.Cnfg.StopBits = StopBits.ONE;

            
				// On failure the job ends here, without CloseAll and without a message from this
				// method.
				if(serialPort.Open(lineComPort.COMPortNumber) == false)
					return;

            
				// AddToLatestLine appends to the "Opening COMn..." line posted above.
				_workerParent.FireResultEvent(new ThreadResultString(lineComPort + " opened.", ThreadResultString.Action.AddToLatestLine));
				_programmer.SetConnection(serialPort);
				_programmer.IsConnected = true;

			}
			// Error and Success only report; the loop ends only when IsDone is true.
			while(_programmer.IsDone != true)
			{
				switch(_programmer.Process())
				{
					case Programmer.ProcessResult.Processing:
						break;
					case Programmer.ProcessResult.Error:
						_workerParent.FireResultEvent(new ThreadResultString("Firmware update failed.", ThreadResultString.Action.AddNewLine, ThreadResult.ResultStatus.Error));
						break;
					case Programmer.ProcessResult.Success:
						_workerParent.FireResultEvent(new ThreadResultString("Firmware update complete.", ThreadResultString.Action.ReplaceLatestLine, ThreadResult.ResultStatus.Success));
						break;
				};
			}
			_programmer.CloseAll();
		}
		/// <summary>
		/// Polls the port's Ready count every millisecond. It returns after nMaxWait ms, once 4096
		/// or more bytes are buffered, or when more than 5 ms pass after the count last changed.
		/// For example, if the last byte arrives at tick 10, it returns at about tick 16.
		/// </summary>
		private void WaitForReply(ref SerialPort serialPort, int nMaxWait)
		{

			int nEndTime = System.Environment.TickCount + nMaxWait;
			int nTestTime = -1;
			uint nLastCnt = serialPort.Ready();
			
			while(System.Environment.TickCount < nEndTime)
			{
				if(nLastCnt >= 4096)
					return;
				if(serialPort.Ready() != nLastCnt)
				{
					nLastCnt = serialPort.Ready();
					nTestTime = System.Environment.TickCount;
				}
				if(nTestTime != -1 && System.Environment.TickCount - nTestTime > 5)
					return;
				System.Threading.Thread.Sleep(1);
			}
		}
	}
}

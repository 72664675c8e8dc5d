// Stand-in for the outside serial port library (namespace SerialPorts) that the COM port update
// uses and that no package registry serves. Only the members the program calls. Port COMn is the
// device file named by the environment variable COMn (for example COM3=/tmp/controller-tty).
// Mono's System.IO.Ports cannot open a pseudo-terminal, so the device is read and written through
// plain FileStreams, set up with stty.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SerialPorts
{
	public delegate void StrnFunc(string fault);
	public delegate void ByteFunc(byte[] received);
	public delegate void BoolFunc(bool signal);

	public struct WithEvents
	{
		public StrnFunc Error;
		public ByteFunc RxChar;
		public BoolFunc CtsSig;
		public BoolFunc DsrSig;
		public BoolFunc RlsdSig;
		public BoolFunc RingSig;
	}

	public enum LineSpeed { B38400 = 38400 }
	public enum Parity { NONE }
	public enum ByteSize { EIGHTBITS = 8 }
	public enum StopBits { ONE }

	public class PortConfig
	{
		public LineSpeed BaudRate = LineSpeed.B38400;
		public Parity Parity = Parity.NONE;
		public ByteSize DataBits = ByteSize.EIGHTBITS;
		public StopBits StopBits = StopBits.ONE;
	}

	public class SerialPort
	{
		public PortConfig Cnfg = new PortConfig();
		private WithEvents _events;
		private FileStream _streamIn;
		private FileStream _streamOut;
		private Thread _threadReceive;
		private volatile bool _bOpen;
		private MemoryStream _received = new MemoryStream();

		public SerialPort(WithEvents events, int port)
		{
			_events = events;
		}

		public bool Available(string portName)
		{
			string strDevice = Environment.GetEnvironmentVariable(portName);
			return !string.IsNullOrEmpty(strDevice) && File.Exists(strDevice);
		}

		public bool Open(int port)
		{
			string strDevice = Environment.GetEnvironmentVariable("COM" + port);
			try
			{
				if (string.IsNullOrEmpty(strDevice))
					throw new IOException("COM" + port + " is not set");
				// Raw 8N1 at the configured speed; min 0 time 1 lets a read return every 100 ms, so
				// the receive thread can stop when the port closes.
				Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + strDevice + " " + (int)Cnfg.BaudRate +
					" raw -echo cs8 -parenb -cstopb min 0 time 1") { UseShellExecute = false, RedirectStandardError = true });
				string strError = stty.StandardError.ReadToEnd();
				stty.WaitForExit();
				if (stty.ExitCode != 0)
					throw new IOException(strError.Trim());
				_streamIn = new FileStream(strDevice, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
				_streamOut = new FileStream(strDevice, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			}
			catch (Exception ex)
			{
				Close();
				if (_events.Error != null)
					_events.Error("Error opening COM" + port + ": " + ex.Message);
				return false;
			}
			_bOpen = true;
			_threadReceive = new Thread(new ThreadStart(Receive));
			_threadReceive.IsBackground = true;
			_threadReceive.Start();
			return true;
		}

		// The worker thread closes the port when the update ends, and closing the form closes it
		// again from the UI thread, possibly at the same time.
		public void Close()
		{
			lock (this)
			{
				_bOpen = false;
				if (_threadReceive != null && _threadReceive != Thread.CurrentThread)
					_threadReceive.Join();
				_threadReceive = null;
				if (_streamIn != null)
					_streamIn.Close();
				if (_streamOut != null)
					_streamOut.Close();
				_streamIn = null;
				_streamOut = null;
			}
		}

		public int Send(byte[] buffer)
		{
			try
			{
				_streamOut.Write(buffer, 0, buffer.Length);
				_streamOut.Flush();
				return buffer.Length;
			}
			catch (Exception ex)
			{
				if (_events.Error != null)
					_events.Error(ex.Message);
				return 0;
			}
		}

		public uint Recv(byte[] buffer, uint count)
		{
			lock (_received)
			{
				byte[] held = _received.ToArray();
				int nTaken = (int)Math.Min(count, (uint)held.Length);
				Array.Copy(held, buffer, nTaken);
				_received.SetLength(0);
				_received.Write(held, nTaken, held.Length - nTaken);
				return (uint)nTaken;
			}
		}

		public uint Ready()
		{
			lock (_received)
			{
				return (uint)_received.Length;
			}
		}

		private void Receive()
		{
			byte[] buffer = new byte[4096];
			while (_bOpen)
			{
				int nRead;
				try
				{
					nRead = _streamIn.Read(buffer, 0, buffer.Length);
				}
				catch (Exception ex)
				{
					if (_bOpen && _events.Error != null)
						_events.Error(ex.Message);
					return;
				}
				if (nRead <= 0)
					continue;
				byte[] chunk = new byte[nRead];
				Array.Copy(buffer, chunk, nRead);
				lock (_received)
				{
					_received.Write(chunk, 0, nRead);
				}
				if (_events.RxChar != null)
					_events.RxChar(chunk);
			}
		}
	}
}

/*
 * Event-argument types that jobs post through WorkerThread.FireResultEvent. The base carries an
 * Update, Error or Success status, which starts as Update. ThreadResultString carries a text line
 * and how to place it. ThreadResultProgress carries a percentage with a label.
 * ThreadResultFirmwareUpdate is a settable record describing an update file.
 */
using System;


namespace Linear.AccessBase.FirmwareUpdate
{
	/// <summary>
	/// Base class for delegate that can be called when a thread completes
	/// </summary>
	public abstract class ThreadResult : EventArgs
	{
		public enum ResultStatus : byte { Update = 0, Error, Success } 

		protected ThreadResult() { _result = ResultStatus.Update; }

		public ResultStatus Result { get { return _result; } set { _result = value;}}

		protected ResultStatus _result;
	}

	/// <summary>
	/// One way to process information from the thread is to get it in the form of a string
	/// </summary>
	public class ThreadResultString : ThreadResult
	{
		/// <summary>
		/// In ThreadJob, "Opening COMn..." is posted with AddNewLine and " opened." with
		/// AddToLatestLine.
		/// </summary>
		public enum Action { AddNewLine = 0, AddToLatestLine, ReplaceLatestLine }

		public ThreadResultString(string strStatus, Action action, ResultStatus result)
		{
			this.Result = result;
			_strStatus = strStatus;
			_Action = action;
		}
		/// <summary>
		/// Leaves Result at Update, set by the base constructor.
		/// </summary>
		public ThreadResultString(string strStatus, Action action)
		{
			_strStatus = strStatus;
			_Action = action;
		}

		public string Status
		{
			get {return _strStatus;}
		}

		public Action LineAction
		{
			get { return _Action; }
		}
		
		readonly string _strStatus;
		readonly Action _Action;
	}

	/// <summary>
	///	Thread based progress meter that will post back to the GUI the status of the thread 
	/// </summary>
	public class ThreadResultProgress : ThreadResult
	{
		public ThreadResultProgress(int nProgress, string strDescription)
		{
			_nProgress = nProgress;
			_strDescription = strDescription;
		}
		
		public int Progress
		{
			get { return _nProgress; }
			set { _nProgress = value; }
		}
		public string ProgressString
		{
			// "Programming" with 42 gives "Programming 42%".
			get { return _strDescription + " " + _nProgress + "%"; }
		}

		int _nProgress;
		readonly string _strDescription;
	}
	public class ThreadResultFirmwareUpdate : ThreadResult
	{
		/// <summary>
		/// Strings start null and Date starts at DateTime.MinValue until set.
		/// </summary>
		public ThreadResultFirmwareUpdate()
		{
			_bIsNewUpdate = false;
			_bIsDownloaded = false;
			_nFileSize = 0;
		}

		public bool IsNew { get { return _bIsNewUpdate; } set { _bIsNewUpdate = value; } }
		public bool IsDownloaded { get { return _bIsDownloaded; } set { _bIsDownloaded = value; } }
		public DateTime Date { get { return _dtDate; } set { _dtDate = value; } }
		public string Compressed { get { return _strCompressed; } set { _strCompressed = value; } }
		public string Format { get { return _strFormat; } set { _strFormat = value; } }
		public string RemoteFileUri { get { return _strRemoteFileUri; } set { _strRemoteFileUri = value; } }
		public string LocalFileUri { get { return _strLocalFileUri; } set { _strLocalFileUri = value; } }
		public string Target { get { return _strTarget; } set { _strTarget = value;} }
		public string Version { get { return _strVersion; } set { _strVersion = value;} }
		public string Configuration { get { return _strConfiguration; } set { _strConfiguration = value;} }
		public int FileSize { get { return _nFileSize; } set { _nFileSize = value;} }

		private bool	_bIsNewUpdate;
		private bool	_bIsDownloaded;
		private string	_strFormat;
		private string	_strRemoteFileUri;
		private string	_strLocalFileUri;
		private string  _strVersion;
		private string  _strTarget;
		private string	_strConfiguration;
		private string	_strCompressed;
		private int		_nFileSize;
		private DateTime _dtDate;

	}
}

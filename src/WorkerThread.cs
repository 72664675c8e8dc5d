/*
 * Runs one ThreadJob at a time on a single background thread that loops forever. While the current
 * job is idle, the thread checks every 100 ms. SetThreadJob installs a job only when idle, and
 * after ExecuteJob returns the job is reset to a new ThreadJobIdle. StartThread also refuses when
 * a job is pending, so call it while idle and assign work afterwards. StopThread closes a connect
 * job, aborts the thread and restores an idle job.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Linear.AccessBase.FirmwareUpdate
{
	public class WorkerThread
	{
		#region Public Enumerations

		public enum THREAD_JOBS
		{
			JOB_THREAD_IDLE = 0,
			JOB_CHECK_FOR_FIRMWARE_UPDATES,
			JOB_CONNECT_TO_CONTROLLER
		};

		#endregion // Public Enumerations

		#region Data Members
		
		private ThreadJob _currentJob;

		private Thread _threadWorker;

		#endregion // Data Members

		#region Public Events

		private DelegateWorkerResultEventHandler _ResultEvent;

		public event DelegateWorkerResultEventHandler _SetResultEvent
		{
			// Subscribe and unsubscribe are locked; FireResultEvent reads the delegate without the
			// lock.
			add { lock(this) { _ResultEvent += value; } }
			remove { lock(this) { _ResultEvent -= value; } }
		}

		private DelegateMatchFirmwareUpdateEventHandler _MatchFirmwareUpdate;

		public event DelegateMatchFirmwareUpdateEventHandler _MatchFirmwareUpdateEvent
		{
			add { lock(this) { _MatchFirmwareUpdate += value; } }
			remove { lock(this) { _MatchFirmwareUpdate -= value; } }
		}

		#endregion // Public Events
		#region Constructors/Destructors

		public WorkerThread()
		{
			_threadWorker = null;
			_currentJob = new ThreadJobIdle(this); 
		}



		#endregion // Constructors/Destructors

		#region Public Methods


		/// <summary>
		/// Returns false when a job is already assigned. Only the first successful call creates the
		/// thread; later calls return true without starting another.
		/// </summary>
		public bool StartThread()
		{
			if(_currentJob.JobType != WorkerThread.THREAD_JOBS.JOB_THREAD_IDLE)
				return false;
			
			// create the continuouse loop thread
			if (_threadWorker == null)
			{
				ThreadStart threadDelegateWorker = new ThreadStart(this.TheThread);
				_threadWorker = new Thread(threadDelegateWorker);
				_threadWorker.Name = "Worker Thread";
				_threadWorker.Start();
			}
			return true;
		}

		public void StopThread()
		{
			// The connection is released before the abort, because the aborted job never reaches
			// CloseAll.
			if(_currentJob.GetType().Name.Equals("ThreadJobConnectToController"))
			{
				ThreadJobConnectToController connect = (ThreadJobConnectToController) _currentJob;
				connect.Close();
			}
			if (_threadWorker != null)
			{
				_threadWorker.Abort();
				_threadWorker = null;
			}
			lock(this)
			{
				// The aborted job never reaches the reset in TheThread, so the worker is idle again here.
				_currentJob = new ThreadJobIdle(this);
			}
		} 

		public bool SetThreadJob(ThreadJob newJob)
		{
			// The busy check runs outside the lock, and the message box appears on the caller's
			// thread.
			if(_currentJob.JobType != WorkerThread.THREAD_JOBS.JOB_THREAD_IDLE)
			{
				MessageBox.Show("The worker thread is currently busy and not able to accept new jobs.  Allow the current job to complete and then try again.", "Worker Thread is Busy", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			lock(this)
			{
				_currentJob = newJob;
			}
			return true;
		}

		/// <summary>
		/// Handlers run on the calling thread, which is the worker thread when job code raises
		/// them. Windows Forms handlers must marshal to the UI thread before touching controls.
		/// </summary>
		public void FireResultEvent(EventArgs resultEvent)
		{
			if(_ResultEvent != null)
				_ResultEvent(this, resultEvent);
		}


		/// <summary>
		/// Returns false when nobody subscribes; ref lets the handler replace the caller's object.
		/// </summary>
		public bool FireMatchFirmwareUpdate(ref SelectedFirmwareUpdate selectedFirmwareUpdate)
		{
			if(_MatchFirmwareUpdate != null)
				return _MatchFirmwareUpdate(ref selectedFirmwareUpdate);
			return false;
		}

		#endregion // Public Methods

		#region Protected Methods


		private void TheThread()
		{
			while(true)
			{
				// avoid multiple delegate calls
				WorkerThread.THREAD_JOBS jobType = _currentJob.JobType;
				switch(jobType)
				{
					
					case WorkerThread.THREAD_JOBS.JOB_THREAD_IDLE:
					{
						// check every 100 ms for new work
						bool bNoNewJob = false;
						while(bNoNewJob == false)
						{
							Thread.Sleep(100);
							// if a new job comes in, kick out, start work.
							if(_currentJob.JobType != WorkerThread.THREAD_JOBS.JOB_THREAD_IDLE)
								bNoNewJob = true;
						}
						// Returns to the outer loop, which re-reads the job type and enters the
						// default branch.
						break;
					}
					default:
					{
						// start the job
						_currentJob.ExecuteJob();
						lock(this)
						{
							_currentJob = new ThreadJobIdle(this);
						}
						break;
					}	
				}
			}
		}


	
		

		#endregion // Protected Methods
	}
}

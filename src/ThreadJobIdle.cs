using System.Windows.Forms;

namespace Linear.AccessBase.FirmwareUpdate
{
    /// <summary>
    /// Job with nothing to do: ExecuteJob returns at once, leaving only the JOB_THREAD_IDLE job
    /// type.
    /// </summary>
    public class ThreadJobIdle : ThreadJob      // Must Inherit ThreadJob
    {
        public ThreadJobIdle(WorkerThread workerParent) :
        base(workerParent, WorkerThread.THREAD_JOBS.JOB_THREAD_IDLE)
        {

        }
        public override void ExecuteJob()       // Must override with definition of Job
        {
           
        }   // End ExecuteJob()
    }   // End of ThreadJobIdle
}   // End of namespace

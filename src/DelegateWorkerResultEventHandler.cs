/*
 * Signature for events that deliver a worker's result to subscribers as EventArgs.
 */
using System;
using System.Windows.Forms;

namespace Linear.AccessBase.FirmwareUpdate
{
    public delegate void DelegateWorkerResultEventHandler(object sender, EventArgs result);
}

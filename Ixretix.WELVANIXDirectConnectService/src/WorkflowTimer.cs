/*
 * Per-workflow polling record that pairs a System.Threading.Timer with the workflow ID, its
 * polling frequency and an IsExecuting flag that starts false.
 */
using System;
using System.Threading;

namespace Ixretix.WELVANIXDirectConnectService
{
    class WorkflowTimer
    {
        public string ID { get; set; }
        public bool IsExecuting { get; set; }
        public TimeSpan Frequency { get; set; }
        public Timer Timer { get; set; }

        internal WorkflowTimer(Timer timer, string workflowId, TimeSpan frequency)
        {
            Timer = timer;
            ID = workflowId;
            Frequency = frequency;
            IsExecuting = false;
        }
    }
}

using System.Linq;
using System.Threading;
using DalveTra.Core.StreamHelper;

namespace DalveTra.Core.Threading
{
    /// <summary>
    /// This class is used in combination with a thread.
    /// This allows to signal a running thread to execture an action.
    /// The running thread must immediately check if the event was triggered!
    /// </summary>
    public class IdleTriggeredRunningEvent
    {
        public AutoResetEvent Event = new AutoResetEvent(initialState: false);
        private IdleTriggeredRunningEnum status;
        private object lockObj = new object();

        /// <summary>
        /// Set this Event from a calling thread object to signal the thread to proceed.
        /// Sets state to Triggered.
        /// </summary>
        public void Trigger()
        {
            // The status and the event are set under the same lock, so IsTriggeredSetRunning never
            // sees the signal without the Triggered state.
            lock (lockObj)
            {
                status = IdleTriggeredRunningEnum.Triggered;
                Event.Set();
            }
        }

        /// <summary>
        /// Check if the thread is in idle state. I.e. waiting for the event.
        /// </summary>
        /// <returns></returns>
        public bool IsIdle()
        {
            // Reads status without taking the lock.
            if (status == IdleTriggeredRunningEnum.Idle)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This function should be placed in Threaded method right after Event.WaitOne()
        /// Sets state from Triggered to Running.
        /// </summary>
        /// <returns></returns>
        public bool IsTriggeredSetRunning()
        {
            // Only a Triggered state becomes Running. A wake-up without a Trigger returns false.
            lock (lockObj)
            {
                if (status == IdleTriggeredRunningEnum.Triggered)
                {
                    status = IdleTriggeredRunningEnum.Running;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This function should be set before Event.WaitOne()
        /// Sets state from Running to Idle.
        /// </summary>
        /// <returns></returns>
        public void SetIdleIfRunning()
        {
            lock (lockObj)
            {
                // A Trigger that arrives while Running is kept as Triggered, so the next loop
                // iteration still sees it.
                if (status == IdleTriggeredRunningEnum.Running)
                    status = IdleTriggeredRunningEnum.Idle;
            }
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Runs the continuation on the caller's thread (the UI thread when called from it).
        /// </summary>
        public static Task ContinueOnCurrentThread(this Task task, Action<Task> continuation)
        {
            return task.ContinueWith(continuation, SynchronizationContext.Current != null
                ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current);
        }
    }
}

/*
 * Adds a timeout to any Task<TResult>. Whichever finishes first, the task or a delay, decides
 * between returning the task's result and throwing a TimeoutException.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Raize.CodeSiteLogging;
using System.Reactive.Disposables;
using System.Threading;

namespace MC4Device_Host.ExtensionMethods_Task
{
    public static class TaskExtensions
    {
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    // Cancels the delay, which is no longer needed.
                    timeoutCancellationTokenSource.Cancel();
                    return await task;  // Very important in order to propagate exceptions
                }
                else
                {
                    // The original task is not cancelled here and keeps running after the timeout
                    // is reported.
                    throw new TimeoutException();
                }
            }
        }

    }//class


}//ns

/*
 * Lets a task run without being awaited while still logging the exception of any task that faults.
 */
using Samba.Infrastructure;
using System;
using System.Threading.Tasks;

namespace Samba.Modules.Email.Util
{
    public static class TaskExtensionMethods
    {
        public static void FireAndForget(this Task task)
        {
            task.ContinueWith(t =>
            {
                ExceptionReporter.Logger.Log(t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

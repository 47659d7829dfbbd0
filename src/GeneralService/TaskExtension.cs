/*
 * Lets an await end on cancellation even when the task ignores the token. The task races a source
 * completed by the token's callback; losing throws OperationCanceledException, and the task keeps
 * running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    public static class TaskExtension
    {
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {

            var tcs = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(
                s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancellationToken);
            }
            return await task;
        }
    }
}

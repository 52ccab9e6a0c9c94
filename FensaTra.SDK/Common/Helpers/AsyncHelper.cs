/*
 * Runs an async delegate to completion from synchronous code. The delegate is started on the
 * default thread-pool scheduler, so its awaits do not resume on the caller's captured context.
 * Unwrap yields the inner task, and GetAwaiter().GetResult() blocks and rethrows its original
 * exception rather than an AggregateException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FensaTra.SDK.Common.Helpers {
    internal static class AsyncHelper {
        private static readonly TaskFactory _myTaskFactory = new TaskFactory(CancellationToken.None,
            TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

        public static TResult RunSync<TResult>(Func<Task<TResult>> func) {
            return _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }

        public static void RunSync(Func<Task> func)
            => _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
    }
}

using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    /// <summary>
    /// Extension methods for Task and Task&lt;T&gt;
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Allows cancelling the given `task` from a cancellation token
        /// This assigns a dummy continuation to the given task, that will just never be observed
        /// </summary>
        /// <param name="task">a Task</param>
        /// <param name="cancellationToken">a cancellation token for cancellationToken <see cref="Task"/> method</param>
        /// <exception cref="OperationCanceledException">throws cancellation exception when the operation is cancelled</exception>
        /// <returns>A task</returns>
        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            var cancellationSignal = new TaskCompletionSource<bool>();
            // If the token is already cancelled, Register runs the callback at once. TrySetResult
            // tolerates the callback finding the source already completed.
            var cancellationRegistration = cancellationToken.Register(static c => ((TaskCompletionSource<bool>)c!).TrySetResult(true), cancellationSignal);

            Exception? caughtException = null;
            try
            {
                // WhenAny never throws for a faulted task and only reports the winner. When
                // cancellation wins, the original task keeps running and is left unobserved.
                if (task != await Task.WhenAny(task, cancellationSignal.Task))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                caughtException = ex;
            }

            // The registration is disposed on every path before rethrowing. ExceptionDispatchInfo
            // keeps the original stack trace.
            await cancellationRegistration.DisposeAsync();
            if (caughtException is not null)
            {
                ExceptionDispatchInfo.Capture(caughtException).Throw();
            }

            // Only reached when the task won, so this returns at once and surfaces its fault or
            // cancellation.
            await task;
        }

        /// <summary>
        /// Allows timing out the given `task` from a cancellation token and waits for either the task to finish or the token to be cancelled
        /// This assigns a dummy continuation to the given task, that will just never be observed
        /// This method is intended to be used for lightweight tasks which can return after the cancellation token is cancelled 
        /// </summary>
        /// <param name="task">a task that will return after the token is cancelled</param>
        /// <param name="cancellationToken">a cancellation token</param>
        /// <exception cref="OperationCanceledException">Thrown when cancelled</exception>
        /// <returns>A task</returns>
        public static async Task WaitAsync(this Task task, CancellationToken cancellationToken)
        {
            // With an infinite delay, this task completes only when the token is cancelled, and
            // awaiting it then throws TaskCanceledException.
            var cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);

            var winner = await Task.WhenAny(task, cancellationTask);
            if (winner == cancellationTask)
            {
                await cancellationTask;
            }

            // observe exceptions
            await task;
        }

        /// <summary>
        /// Allows cancelling the given `task` from a cancellation token
        /// This assigns a dummy continuation to the given task, that will just never be observed
        /// </summary>
        /// <param name="task">a Task</param>
        /// <param name="cancellationToken">a cancellation token for cancellationToken <see cref="Task"/> method</param>
        /// <typeparam name="T">task data type</typeparam>
        /// <exception cref="OperationCanceledException">throws cancellation exception when the operation is cancelled</exception>
        /// <returns>Task with result</returns>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            // The cast selects the non-generic overload instead of recursing into this one.
            await ((Task)task).WithCancellation(cancellationToken);
            // The task has already completed here, so this only unwraps its result or exception.
            return await task;
        }
    }
}

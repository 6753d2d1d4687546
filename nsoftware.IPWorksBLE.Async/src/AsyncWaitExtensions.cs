using System;
using System.Threading.Tasks;
using System.Threading;
using Windows.Foundation;

namespace nsoftware.IPWorksBLE.Async
{
	static class AsyncWaitExtensions
	{
		/// <summary>
		/// Extension method. Waits for the task to complete. While waiting, the call to doEvents is made.
		/// </summary>
		/// <typeparam name="R">Task return type</typeparam>
		/// <param name="task">Task to wait for</param>
		/// <param name="doEvents">Function representing doEvents action</param>
		/// <returns>Task result</returns>
		public static R WaitForResult<R>(this Task<R> task, Action doEvents)
		{
			// Spins until completion, so doEvents is called repeatedly and must return promptly,
			// or the wait stalls.
			while (!task.IsCompleted)
				doEvents();
			try
			{
				return task.Result;
			}
			catch (AggregateException g)
			{
				// Flatten still throws an AggregateException, with any nested ones merged into a
				// single level.
				throw g.Flatten();
			}
		}

		/// <summary>
		/// Extension methods to establish timeouts.
		/// </summary>
		/// <typeparam name="R">Task return type</typeparam>
		/// <param name="task">Task being executed</param>
		/// <param name="timeout">Timeout in seconds</param>
		/// <param name="cts">This task's cancellation token source</param>
		/// <param name="doEvents">Function representing doEvents action</param>
		/// <returns>Return type of the task</returns>
		public static R WaitForResultWithTimeout<R>(this Task<R> task, int timeout, CancellationTokenSource cts, Action doEvents)
		{
			// The wait is on the watching task, so it ends with the watched task's result or with
			// the timeout's BleException 201.
			return WatchTimeout(task, timeout, cts).WaitForResult(doEvents);
		}

		/// <summary>
		/// Extension method for async operations. Supports timeouts
		/// </summary>
		/// <typeparam name="TResult">Return type of the async operation</typeparam>
		/// <param name="operation">Async operation to wait for</param>
		/// <param name="timeout">Timeout in seconds</param>
		/// <param name="cts">This task's cancellation token source</param>
		/// <param name="doEvents">Function representing doEvents action</param>
		/// <returns>TResult</returns>
		public static TResult WaitForAsyncOperation<TResult>(this IAsyncOperation<TResult> operation, int timeout, CancellationTokenSource cts, Action doEvents)
		{
			// The task is bound to cts.Token, so cancelling cts on timeout ends the operation and
			// WaitForResult.
			return operation.AsTask<TResult>(cts.Token).WaitForResultWithTimeout(timeout, cts, doEvents);
		}

		static async Task<R> WatchTimeout<R>(Task<R> task, int timeout, CancellationTokenSource cts)
		{
			// A timeout of zero or less means no timeout is applied.
			if (task.IsCompleted || timeout <= 0) return await task;
			using (CancellationTokenSource source = new CancellationTokenSource())
			{
				// The timeout is in seconds, so 5 gives a 5-second delay.
				if (task == await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(timeout), source.Token)))
				{
					// Cancels the pending delay so its timer does not keep running after the task
					// has finished.
					source.Cancel();
					return await task;
				}
				else
				{
					cts.Cancel();		// Cancels current task
					throw new BleException(201, "Timeout.");
				}
			}
		}
	}
}

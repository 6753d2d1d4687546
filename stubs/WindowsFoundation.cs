// Stand-in for the Windows Runtime's IAsyncOperation<TResult> and its AsTask(CancellationToken)
// extension, which exist only on Windows. The operation reports its end through Completed; AsTask
// turns that into a real Task and cancels the operation when the token is cancelled.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation {
	public enum AsyncStatus { Started, Completed, Canceled, Error }

	public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> operation, AsyncStatus status);

	public interface IAsyncOperation<TResult> {
		/// <summary>Called once the operation ends; at once when set on an operation that has ended.</summary>
		AsyncOperationCompletedHandler<TResult> Completed { get; set; }
		AsyncStatus Status { get; }
		Exception ErrorCode { get; }
		TResult GetResults();
		void Cancel();
	}

	public static class WindowsRuntimeSystemExtensions {
		public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation, CancellationToken cancellationToken) {
			TaskCompletionSource<TResult> source = new TaskCompletionSource<TResult>();
			CancellationTokenRegistration registration = cancellationToken.Register(operation.Cancel);
			operation.Completed = (op, status) => {
				registration.Dispose();
				if (status == AsyncStatus.Completed) source.TrySetResult(op.GetResults());
				else if (status == AsyncStatus.Error) source.TrySetException(op.ErrorCode);
				else source.TrySetCanceled();
			};
			return source.Task;
		}
	}
}

// Stand-in for the WinRT asynchronous operation (Windows.Foundation.IAsyncOperation<T>) and the
// .NET bridge that awaits it (System.WindowsRuntimeSystemExtensions.AsTask / GetAwaiter /
// AsAsyncOperation): here an operation wraps a Task.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// Offers only GetResults over a wrapped Task; the WinRT interface also has a Completed handler
    /// and a status.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        private sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
        {
            public TaskOperation(Task<TResult> task) { Task = task; }
            public Task<TResult> Task { get; }
            public TResult GetResults() => Task.GetAwaiter().GetResult();
        }

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source) => new TaskOperation<TResult>(source);

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
            source is TaskOperation<TResult> operation ? operation.Task : Task.FromResult(source.GetResults());

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}

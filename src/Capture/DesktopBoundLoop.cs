using System.Collections.Concurrent;

namespace RemoteDesk.Agent.Capture;

/// <summary>
/// Hosts a desktop-bound async loop on one dedicated background thread with a
/// single-thread synchronization context, so every continuation after an `await`
/// is posted back to that thread instead of being scheduled on the ThreadPool.
/// </summary>
public static class DesktopBoundLoop
{
    /// <summary>
    /// Runs <paramref name="asyncBody"/> on a dedicated thread, keeping its
    /// continuations on that thread for the lifetime of the loop.
    /// </summary>
    /// <param name="threadName">Name for the dedicated thread (diagnostics).</param>
    /// <param name="onThreadStart">
    /// Runs once on the loop thread before the body starts; exceptions from it are ignored.
    /// </param>
    /// <param name="asyncBody">
    /// The `async` loop body; it runs synchronously on the loop thread until its first `await`.
    /// </param>
    /// <param name="onThreadStop">
    /// Runs once on the loop thread after the body task completes, whether it
    /// succeeded, faulted or was canceled.
    /// </param>
    /// <returns>A task that completes with the body task's outcome.</returns>
    public static Task RunAsync(
        string threadName,
        Action onThreadStart,
        Func<Task> asyncBody,
        Action? onThreadStop = null)
    {
        // Without this flag, awaiters of the returned task could run inline on the loop thread
        // before onThreadStop and the context restore below.
        var tcs = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            var ctx = new SingleThreadSynchronizationContext();
            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ctx);
            try
            {
                try
                {
                    onThreadStart();
                }
                catch
                {
                    // A start-up failure is ignored; the body below still runs.
                }

                // If the delegate throws before returning a task, the outer catch faults the
                // result and the pump never starts.
                var bodyTask = asyncBody();

                // Keep the loop pumping the post queue until the body task completes.
                bodyTask.ContinueWith(
                    _ => ctx.Complete(),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                ctx.Pump();

                // The body has completed by now, because the pump only ends after Complete.
                if (bodyTask.IsFaulted)
                {
                    tcs.SetException(bodyTask.Exception!.InnerExceptions);
                }
                else if (bodyTask.IsCanceled)
                {
                    tcs.SetCanceled();
                }
                else
                {
                    tcs.SetResult();
                }
            }
            catch (Exception e)
            {
                // TrySetException because tcs may already be set when the failure happens.
                tcs.TrySetException(e);
            }
            finally
            {
                try
                {
                    onThreadStop?.Invoke();
                }
                catch
                {
                    // Teardown failures must not prevent restoring the previous
                    // synchronization context.
                }

                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        })
        {
            // A background thread does not keep the process alive at exit.
            IsBackground = true,
            Name = threadName,
        };

        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();

        return tcs.Task;
    }

    /// <summary>
    /// A <see cref="SynchronizationContext"/> whose <see cref="Post"/> queues the
    /// continuation on the dedicated thread's pump. <see cref="Send"/> is unsupported.
    /// </summary>
    private sealed class SingleThreadSynchronizationContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            try
            {
                // Add throws InvalidOperationException once CompleteAdding has run.
                _queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                // The queue was already completed; the continuation is dropped.
            }
        }

        public override void Send(SendOrPostCallback d, object? state)
            => throw new NotSupportedException("Send is not supported on the desktop-bound loop");

        /// <summary>Blocks the dedicated thread, draining posted continuations in order.</summary>
        public void Pump()
        {
            // Runs callbacks one at a time in the order they were posted.
            foreach (var (d, state) in _queue.GetConsumingEnumerable())
            {
                d(state);
            }
        }

        /// <summary>Stops the pump once the loop body task has completed.</summary>
        public void Complete() => _queue.CompleteAdding();
    }
}

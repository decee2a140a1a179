using System.Collections.Concurrent;
using System.Windows.Input;

namespace RalbeTec.Tests.Support;

/// <summary>
/// Runs a test body on one thread with its own synchronization context, as the app's UI thread
/// does: every await in the view models resumes there, one piece at a time. It counts async void
/// operations, so a command's work can be awaited, and keeps what such operations throw.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];
    private readonly List<Exception> _errors = [];
    private int _asyncVoid;
    private int _target = -1;
    private TaskCompletionSource? _idle;

    public static UiThread Current => (UiThread)SynchronizationContext.Current!;

    public static Task Run(Func<Task> body)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var ui = new UiThread();
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(ui);
            ui.Post(_ => body().ContinueWith(t =>
            {
                if (t.Exception is not null) done.SetException(t.Exception.InnerExceptions);
                else if (ui._errors.Count > 0) done.SetException(ui._errors);
                else done.SetResult();
                ui._queue.CompleteAdding();
            }, TaskScheduler.FromCurrentSynchronizationContext()), null);
            foreach (var (callback, state) in ui._queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception ex) { ui._errors.Add(ex); }
            }
        });
        thread.Start();
        return done.Task;
    }

    /// <summary>Executes the command and waits until the async work it started has finished.</summary>
    public async Task ExecuteAsync(ICommand command)
    {
        _target = _asyncVoid;
        _idle = new TaskCompletionSource();
        command.Execute(null);
        if (_asyncVoid != _target)
        {
            await _idle.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        // An async void failure is rethrown through Post, queued just behind its completion.
        await Task.Yield();
    }

    /// <summary>Gives fire-and-forget work time to finish, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(20);
        }
    }

    public static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>Hands over what async void work has thrown, so the test does not fail for it.</summary>
    public List<Exception> TakeErrors()
    {
        var taken = _errors.ToList();
        _errors.Clear();
        return taken;
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        // Work that finishes after the test body has ended is dropped.
        try { _queue.Add((d, state)); }
        catch (InvalidOperationException) { }
    }

    public override void OperationStarted() => Interlocked.Increment(ref _asyncVoid);

    public override void OperationCompleted()
    {
        if (Interlocked.Decrement(ref _asyncVoid) == _target) _idle?.TrySetResult();
    }
}

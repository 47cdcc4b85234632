namespace WelroRo.Client;

/// <summary>
/// Runs every registered tick once per interval, one after the other, until disposed. A tick
/// that fails is logged and does not stop the others.
/// </summary>
public sealed class BackgroundScheduler(TimeSpan interval) : IAsyncDisposable
{
    private readonly List<Func<Task>> _ticks = [];
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public void OnTick(Func<Task> tick)
    {
        lock (_ticks) _ticks.Add(tick);
    }

    public void Start() => _loop ??= Task.Run(RunAsync);

    private async Task RunAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(interval, _cts.Token); }
            catch (OperationCanceledException) { return; }
            Func<Task>[] ticks;
            lock (_ticks) ticks = [.. _ticks];
            foreach (var tick in ticks)
            {
                if (_cts.IsCancellationRequested) return;
                try { await tick(); }
                catch (Exception ex) { ClientLog.Warn("scheduler", $"a background task failed: {ex.Message}"); }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_loop is not null) await _loop;
        _cts.Dispose();
    }
}

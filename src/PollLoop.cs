namespace App;

/// <summary>
/// The loop of a polled source: one poll every period until stopped; a failed poll is logged and
/// the next one follows.
/// </summary>
internal sealed class PollLoop
{
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private Task? _running;

    /// <summary>Starts the loop once; later calls leave it running.</summary>
    public void Start(Func<int> period, Func<CancellationToken, Task> poll, string failure)
    {
        lock (_lock)
            _running ??= RunAsync(period, poll, failure, _stop.Token);
    }

    public async Task StopAsync()
    {
        _stop.Cancel();
        Task? running;
        lock (_lock)
            running = _running;
        if (running is not null)
            await running;
    }

    private static async Task RunAsync(Func<int> period, Func<CancellationToken, Task> poll, string failure, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(period(), ct);
                await poll(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log2.LogError(failure + ex.Message);
            }
        }
    }
}

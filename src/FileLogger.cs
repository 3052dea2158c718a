/*
 * Writes each delivered bridge message as one CSV row of channel, timestamp and payload, appending
 * to a file and flushing after every row. If the path contains the date placeholder, a delivery
 * that sees a new local date reopens the writer on a file named for that date. A failed delivery
 * marks the bridge not running and starts one background loop that retries opening the file.
 * writeLock serializes delivery, reopening and stopping, and reconnectLock keeps the retry loop to
 * a single instance. StartAsync must run before DeliverAsync, which otherwise throws.
 */
using Serilog;

namespace App;

/// <summary>
/// Logs bridge messages to a file. Supports daily rotation via the {{DATE}} placeholder in the file path.
/// </summary>
internal class FileLogger : MessageBridge
{
    private const string DatePlaceholder = "{{DATE}}";
    private static readonly string[] HeaderColumns = ["Channel", "Timestamp", "Payload"];
    private static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

    private readonly string filePath;
    private readonly bool isDaily;
    private readonly bool writeHeaderEnabled;
    private StreamWriter? writer;
    private readonly SemaphoreSlim writeLock = new(1, 1);

    private readonly SemaphoreSlim reconnectLock = new(1, 1);
    /// <summary>
    /// Set by OpenWriterAsync for a new or empty file when headers are enabled, and cleared after
    /// the next row is written.
    /// </summary>
    private bool headerPending;
    private bool stopped;
    /// <summary>
    /// The local date the current file was opened for; DeliverAsync compares it with today to
    /// detect rollover.
    /// </summary>
    private DateOnly currentDate;

    public FileLogger(string filePath, string? writeHeader) : base(null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path cannot be empty.", nameof(filePath));
        }
        var header = false;
        // A null or blank value leaves headers off. Any other text must parse as a boolean, so
        // "True" is accepted and "yes" throws.
        if (!string.IsNullOrWhiteSpace(writeHeader) && !bool.TryParse(writeHeader, out header))
        {
            throw new FormatException("WriteHeader must be 'true' or 'false'.");
        }
        this.filePath = filePath;
        isDaily = filePath.Contains(DatePlaceholder);
        writeHeaderEnabled = header;
        Log2.LogInformation("FLT+CSV logger initializing for " + this.filePath);
    }

    public override async Task StartAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        stopped = false;
        await OpenWriterAsync();
        SetRunning(true);
    }

    public override async Task StopAsync()
    {
        stopped = true; // stops the reconnect loop
        SetRunning(false);
        // Holding writeLock keeps the writer from being closed while a delivery or a reopen uses it.
        await writeLock.WaitAsync();
        try
        {
            if (writer is not null)
            {
                await writer.FlushAsync();
                await writer.DisposeAsync();
                writer = null;
                Log2.LogInformation("CSV logger stopped.");
            }
        }
        finally
        {
            writeLock.Release();
        }
    }

    public override async Task DeliverAsync(BridgeMessage message)
    {
        // This check runs outside the lock, so it only catches a logger that was never started or
        // has been stopped.
        if (writer == null)
        {
            throw new InvalidOperationException("Logger not started.");
        }
        string[] values = [message.Channel, message.Timestamp, message.Payload];
        await writeLock.WaitAsync();
        try
        {
            if (isDaily && DateOnly.FromDateTime(DateTime.Now) != currentDate)
            {
                await OpenWriterAsync();
            }
            if (headerPending)
            {
                await WriteHeaderAsync();
            }
            headerPending = false;
            await writer.WriteLineAsync(string.Join(',', values.Select(Escape)));
            await writer.FlushAsync();
        }
        catch
        {
            // Any failure here, including a failed reopen at rollover, is still rethrown to the
            // caller. The retry loop runs unawaited and waits for writeLock, which the finally
            // block releases.
            SetRunning(false);
            _ = ReconnectLoopAsync();
            throw;
        }
        finally
        {
            writeLock.Release();
        }
    }

    private async Task ReconnectLoopAsync()
    {
        // A zero timeout returns false at once if another loop already holds the lock, so repeated
        // failures start no extra loops.
        if (!await reconnectLock.WaitAsync(0))
        {
            return;
        }
        try
        {
            var delay = InitialRetryDelay;
            // The loop exits after a successful reopen sets running to true, or after StopAsync
            // sets stopped.
            while (!stopped && !IsRunning())
            {
                await Task.Delay(delay);
                await writeLock.WaitAsync();
                try
                {
                    // A stop during the wait ends the loop here, so the file is not reopened.
                    if (stopped)
                    {
                        break;
                    }
                    try
                    {
                        await OpenWriterAsync();
                        SetRunning(true);
                        Log2.LogInformation("FLT+CSV logger reconnected.");
                    }
                    catch (Exception ex)
                    {
                        Log2.LogWarning($"FLT+CSV logger reconnect failed: {ex.Message} — retrying in {delay.TotalSeconds}s");
                        // Each failure doubles the wait up to the cap, giving waits of 1, 2, 4, 8,
                        // 16, 30, 30 seconds and so on.
                        delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, MaxRetryDelay.TotalSeconds));
                    }
                }
                finally
                {
                    writeLock.Release();
                }
            }
        }
        finally
        {
            reconnectLock.Release();
        }
    }

    private async Task OpenWriterAsync()
    {
        if (writer is not null)
        {
            try
            {
                // Flush and dispose errors are swallowed so that a broken handle does not block
                // opening the new file.
                await writer.FlushAsync();
                await writer.DisposeAsync();
            }
            catch
            {
                // The old handle may already be dead; discard it.
            }
        }

        currentDate = DateOnly.FromDateTime(DateTime.Now);
        // The placeholder becomes the local date in yyyy-MM-dd format, so each day gets its own
        // file.
        var path = isDaily ? filePath.Replace(DatePlaceholder, currentDate.ToString("yyyy-MM-dd")) : filePath;
        Log2.LogInformation("CSV logger opening: " + path);
        // a header is written only when the file is new/empty AND WriteHeader=true
        var isNewFile = !File.Exists(path) || new FileInfo(path).Length == 0;
        headerPending = isNewFile && writeHeaderEnabled;
        // Opening in append mode keeps rows already in the file, including rows from earlier runs.
        writer = new StreamWriter(path, append: true);
        Log2.LogInformation("CSV logger ready: " + path);
    }

    private async Task WriteHeaderAsync()
    {
        if (writer == null)
        {
            throw new InvalidOperationException("Logger not started.");
        }
        await writer.WriteLineAsync(string.Join(',', HeaderColumns.Select(Escape)));
    }

    /// <summary>
    /// A value containing a comma, quote or newline is quoted and its inner quotes are doubled. For
    /// example, a,"b" becomes "a,""b""".
    /// </summary>
    private static string Escape(string value) =>
        value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? '"' + value.Replace("\"", "\"\"") + '"'
            : value;
}

namespace App;

/// <summary>
/// The base of every device: a source publishes values through the filter to its target, a
/// target delivers the messages it is handed.
/// </summary>
internal abstract class MessageBridge
{
    private readonly IReadOnlyList<string> _channels;
    private readonly Dictionary<string, string> _lastForwarded = new(StringComparer.Ordinal);
    private readonly object _publishLock = new();
    private IMessageHandler _filter = new AcceptAllFilter();
    private MessageBridge? _target;
    private ToggleState _changesOnly;
    private int _pendingCount = -1;
    private bool _drainedRaised;
    private Task _deliveries = Task.CompletedTask;
    private volatile bool _running;
    private event EventHandler? Drained;

    /// <summary>
    /// The poll period in milliseconds that ConnectAsync hands over; polled sources read it.
    /// </summary>
    protected int Interval { get; private set; } = 1000;

    protected MessageBridge(IReadOnlyList<string>? channels)
    {
        _channels = channels ?? Array.Empty<string>();
    }

    /// <summary>Opens or connects the device.</summary>
    public abstract Task StartAsync(CancellationToken ct = default);

    /// <summary>Closes or stops the device.</summary>
    public abstract Task StopAsync();

    /// <summary>Writes one message to the device.</summary>
    public abstract Task DeliverAsync(BridgeMessage message);

    /// <summary>Starts reading one channel; devices that read nothing keep this.</summary>
    public virtual Task SubscribeAsync(string channel) => Task.CompletedTask;

    protected bool IsRunning() => _running;

    protected void SetRunning(bool running) => _running = running;

    public void SetFilter(TomlConfig config) => _filter = TransportFactory.Create(config);

    public void AddDrained(EventHandler handler) => Drained += handler;

    /// <summary>
    /// How many more messages may be forwarded; -1 means no limit.
    /// </summary>
    public void SetPendingCount(int count)
    {
        lock (_publishLock)
            _pendingCount = count;
    }

    public async Task ConnectAsync(MessageBridge target, int interval, ToggleState changesOnly)
    {
        lock (_publishLock)
        {
            _target = target;
            Interval = interval;
            _changesOnly = changesOnly;
        }
        foreach (var channel in _channels)
            await SubscribeAsync(channel);
    }

    /// <summary>
    /// Stops forwarding; the returned task ends once the deliveries already handed on are done.
    /// </summary>
    public Task DisconnectAsync()
    {
        lock (_publishLock)
        {
            _target = null;
            return _deliveries;
        }
    }

    /// <summary>
    /// Forwards one value read from a channel: filter, changes-only, the pending count, then the
    /// target's DeliverAsync, in the order published.
    /// </summary>
    protected void Publish(string channel, string payload)
    {
        var message = new BridgeMessage(channel, payload, DateTime.UtcNow.ToString("o"));
        lock (_publishLock)
        {
            if (!_filter.Handle(message))
                return;
            if (_changesOnly == ToggleState.On
                && _lastForwarded.TryGetValue(message.Channel, out var last) && last == message.Payload)
                return;
            if (_target is null || _pendingCount == 0)
                return;
            _lastForwarded[message.Channel] = message.Payload;
            if (_pendingCount > 0)
                _pendingCount--;
            var drained = _pendingCount == 0 && !_drainedRaised;
            _drainedRaised |= drained;
            _deliveries = DeliverInTurnAsync(_deliveries, _target, message, drained);
        }
    }

    private async Task DeliverInTurnAsync(Task previous, MessageBridge target, BridgeMessage message, bool drained)
    {
        await previous;
        try
        {
            await target.DeliverAsync(message);
        }
        catch (Exception ex)
        {
            Log2.LogError("Delivery of " + message.Channel + " failed: " + ex.Message);
        }
        if (drained)
        {
            Log2.LogWarning("The limit of forwarded messages is reached; the bridge stops forwarding.");
            Drained?.Invoke(this, EventArgs.Empty);
        }
    }
}

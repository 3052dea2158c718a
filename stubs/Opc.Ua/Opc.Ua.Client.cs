// Stand-in for the OPC Foundation OPC UA client library (namespace Opc.Ua.Client), which no registry
// here serves. It holds only the members that the Bridge program calls, over the stand-in's line
// protocol (see UaConnection in Opc.Ua.cs and the stand-in server in stubs/OpcUaServer).
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Opc.Ua.Client;

public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

public interface ISession : IDisposable
{
    int KeepAliveInterval { get; set; }

    bool Connected { get; }

    Subscription DefaultSubscription { get; }

    event KeepAliveEventHandler KeepAlive;

    void AddSubscription(Subscription subscription);

    Task CloseAsync(CancellationToken ct);

    Task<ReadResponse> ReadAsync(object? requestHeader, double maxAge, TimestampsToReturn timestamps,
        ReadValueIdCollection nodesToRead, CancellationToken ct);

    Task<WriteResponse> WriteAsync(object? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);
}

public sealed class DefaultSessionFactory
{
    public DefaultSessionFactory(TelemetryContextBase telemetry) { }

    /// <summary>
    /// Opens a session: for a secured endpoint the server certificate must pass the configuration's
    /// certificate validator and the server must prove it holds the certificate's key.
    /// </summary>
    public async Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
        bool updateBeforeConnect, string sessionName, uint sessionTimeout, UserIdentity identity,
        IList<string>? preferredLocales, CancellationToken ct)
    {
        // The updateBeforeConnect, sessionTimeout and preferredLocales arguments are ignored in
        // this stub. The OPC UA library instead refreshes the endpoint from the server when asked,
        // and requests that timeout and those locales when it creates the session.
        var description = endpoint.Description;
        if (description.SecurityMode != MessageSecurityMode.None)
            configuration.CertificateValidator.Validate(X509CertificateLoader.LoadCertificate(description.ServerCertificate!));
        var session = new Session(configuration, description, sessionName, identity);
        await session.OpenAsync(ct);
        return session;
    }
}

internal sealed class Session : ISession
{
    private readonly ApplicationConfiguration _configuration;
    private readonly EndpointDescription _endpoint;
    private readonly string _name;
    private readonly UserIdentity _identity;
    private readonly List<Subscription> _subscriptions = new();
    private UaConnection? _connection;
    private Timer? _keepAliveTimer;
    private int _keepAliveInterval = 5000;
    private volatile bool _connected;

    public Session(ApplicationConfiguration configuration, EndpointDescription endpoint, string name, UserIdentity identity)
    {
        _configuration = configuration;
        _endpoint = endpoint;
        _name = name;
        _identity = identity;
    }

    public int KeepAliveInterval
    {
        get => _keepAliveInterval;
        set
        {
            _keepAliveInterval = value;
            _keepAliveTimer?.Change(value, value);
        }
    }

    public bool Connected => _connected;

    public Subscription DefaultSubscription { get; } = new();

    public event KeepAliveEventHandler? KeepAlive;

    internal async Task OpenAsync(CancellationToken ct)
    {
        var connection = await UaConnection.OpenAsync(new Uri(_endpoint.EndpointUrl), ct);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(32);
            var request = new JsonObject
            {
                ["op"] = "open", ["name"] = _name, ["mode"] = _endpoint.SecurityMode.ToString(),
                ["policy"] = _endpoint.SecurityPolicyUri, ["nonce"] = Convert.ToBase64String(nonce),
                ["user"] = _identity.UserName,
                ["password"] = _identity.Password is null ? null : System.Text.Encoding.UTF8.GetString(_identity.Password),
                ["certificate"] = _configuration.LoadApplicationCertificate() is { } own ? Convert.ToBase64String(own.RawData) : null
            };
            var answer = await connection.RequestAsync(request, ct);
            if (_endpoint.SecurityMode != MessageSecurityMode.None)
            {
                using var serverKey = X509CertificateLoader.LoadCertificate(_endpoint.ServerCertificate!).GetRSAPublicKey()!;
                if (!serverKey.VerifyData(nonce, Convert.FromBase64String((string?)answer["signature"] ?? string.Empty), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new ServiceResultException(StatusCodes.BadSecurityChecksFailed, "The server did not prove its certificate");
            }
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        connection.DataChange += OnDataChange;
        _connection = connection;
        _connected = true;
        _keepAliveTimer ??= new Timer(_ => _ = KeepAliveAsync(), null, _keepAliveInterval, _keepAliveInterval);
        _keepAliveTimer.Change(_keepAliveInterval, _keepAliveInterval);
    }

    /// <summary>Opens the session again on a new connection and renews every monitored item.</summary>
    internal async Task ReconnectAsync(CancellationToken ct)
    {
        _connection?.Dispose();
        await OpenAsync(ct);
        foreach (var subscription in _subscriptions)
            await subscription.RenewAsync(ct);
    }

    private async Task KeepAliveAsync()
    {
        if (!_connected || _connection is null)
            return;
        try
        {
            await _connection.RequestAsync(new JsonObject { ["op"] = "ping" }, CancellationToken.None, Math.Max(1000, _keepAliveInterval));
            KeepAlive?.Invoke(this, new KeepAliveEventArgs(new ServiceResult(StatusCodes.Good)));
        }
        catch (ServiceResultException ex)
        {
            // Keep-alives pause once the server is gone, until a reconnect opens the session again.
            _connected = false;
            _keepAliveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            KeepAlive?.Invoke(this, new KeepAliveEventArgs(new ServiceResult(ex.StatusCode)));
        }
    }

    public void AddSubscription(Subscription subscription)
    {
        subscription.Session = this;
        _subscriptions.Add(subscription);
    }

    internal async Task<uint> MonitorAsync(MonitoredItem item, CancellationToken ct)
    {
        // This stub sends only the node and the queue size to the server, and ignores the
        // attribute id, sampling interval and discard policy. The OPC UA library sends all of them
        // when it creates the monitored item.
        var answer = await Connection().RequestAsync(new JsonObject { ["op"] = "monitor", ["node"] = item.StartNodeId.ToString(), ["queue"] = item.QueueSize }, ct);
        return (uint)answer["queue"]!;
    }

    private void OnDataChange(JsonObject change)
    {
        var node = (string)change["node"]!;
        var status = (uint)change["status"]!;
        object? value;
        try
        {
            value = TypeInfo.Cast((string?)change["value"], (BuiltInType)(int)change["type"]!);
        }
        catch (Exception)
        {
            value = (string?)change["value"];
        }
        foreach (var item in _subscriptions.SelectMany(s => s.Snapshot()).Where(i => i.StartNodeId.ToString() == node))
            item.Raise(new DataValue(new Variant(value)) { StatusCode = status });
    }

    public async Task<ReadResponse> ReadAsync(object? requestHeader, double maxAge, TimestampsToReturn timestamps,
        ReadValueIdCollection nodesToRead, CancellationToken ct)
    {
        var response = new ReadResponse();
        // This stub sends one request per node and ignores maxAge and timestamps, and its results
        // carry no timestamps. The OPC UA library sends all nodes in one Read call together with
        // those settings.
        foreach (var read in nodesToRead)
        {
            try
            {
                var answer = await Connection().RequestAsync(new JsonObject { ["op"] = "read", ["node"] = read.NodeId!.ToString(), ["attribute"] = read.AttributeId }, ct);
                var text = (string?)answer["value"];
                response.Results.Add(new DataValue
                {
                    Value = read.AttributeId == Attributes.DataType ? NodeId.Parse(text!) : TypeInfo.Cast(text, (BuiltInType)(int)answer["type"]!)
                });
            }
            catch (ServiceResultException ex) when (ex.StatusCode.Code != StatusCodes.BadConnectionClosed)
            {
                response.Results.Add(new DataValue { StatusCode = ex.StatusCode });
            }
        }
        return response;
    }

    public async Task<WriteResponse> WriteAsync(object? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct)
    {
        var response = new WriteResponse();
        foreach (var write in nodesToWrite)
        {
            try
            {
                // This stub ignores the attribute id and sends the value as invariant text. The
                // OPC UA library writes the named attribute with a typed value.
                await Connection().RequestAsync(new JsonObject
                {
                    ["op"] = "write", ["node"] = write.NodeId!.ToString(),
                    ["value"] = Convert.ToString(write.Value?.Value, CultureInfo.InvariantCulture)
                }, ct);
                response.Results.Add(StatusCodes.Good);
            }
            catch (ServiceResultException ex) when (ex.StatusCode.Code != StatusCodes.BadConnectionClosed)
            {
                response.Results.Add(ex.StatusCode);
            }
        }
        return response;
    }

    private UaConnection Connection() => _connection ?? throw new ServiceResultException(StatusCodes.BadSessionIdInvalid, "The session is not open");

    public async Task CloseAsync(CancellationToken ct)
    {
        _connected = false;
        _keepAliveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        if (_connection is not null)
            await _connection.RequestAsync(new JsonObject { ["op"] = "close" }, ct, 2000);
    }

    public void Dispose()
    {
        _connected = false;
        _keepAliveTimer?.Dispose();
        _connection?.Dispose();
    }
}

public class Subscription
{
    private readonly List<MonitoredItem> _pending = new();

    public Subscription() { }

    /// <summary>
    /// This stub ignores the template. The OPC UA library copies the template's settings and
    /// monitored items.
    /// </summary>
    public Subscription(Subscription template, bool copyEventHandlers) { }

    internal Session? Session { get; set; }

    private readonly List<MonitoredItem> _items = new();

    public string DisplayName { get; set; } = string.Empty;

    public bool PublishingEnabled { get; set; }

    /// <summary>
    /// This stub only stores PublishingEnabled, PublishingInterval, KeepAliveCount and
    /// LifetimeCount. The OPC UA library sends them to the server when it creates the subscription.
    /// </summary>
    public int PublishingInterval { get; set; }

    public uint KeepAliveCount { get; set; }

    public uint LifetimeCount { get; set; }

    public MonitoredItem DefaultItem { get; } = new();

    /// <summary>The server pushes each change at once, so there is nothing to create there.</summary>
    public Task CreateAsync(CancellationToken ct)
        => Session is null ? throw new InvalidOperationException("The subscription has no session") : Task.CompletedTask;

    public void AddItem(MonitoredItem item) => _pending.Add(item);

    /// <summary>Monitors the items added since the last call; each gets the node's current value.</summary>
    public async Task ApplyChangesAsync(CancellationToken ct)
    {
        foreach (var item in _pending.ToArray())
        {
            lock (_items)
                _items.Add(item);
            _pending.Remove(item);
            item.Status.QueueSize = await Session!.MonitorAsync(item, ct);
        }
    }

    /// <summary>The monitored items; data changes arrive on the connection's own thread.</summary>
    internal MonitoredItem[] Snapshot()
    {
        lock (_items)
            return _items.ToArray();
    }

    internal async Task RenewAsync(CancellationToken ct)
    {
        foreach (var item in Snapshot())
            item.Status.QueueSize = await Session!.MonitorAsync(item, ct);
    }
}

public delegate void MonitoredItemNotificationEventHandler(MonitoredItem item, MonitoredItemNotificationEventArgs e);

public sealed class MonitoredItemNotificationEventArgs : EventArgs
{
    public MonitoredItemNotificationEventArgs(object notificationValue) => NotificationValue = notificationValue;

    public object NotificationValue { get; }
}

public sealed class MonitoredItemStatus
{
    public uint QueueSize { get; set; }
}

public class MonitoredItem
{
    public MonitoredItem() { }

    /// <summary>
    /// This stub ignores the template. The OPC UA library copies the template's settings.
    /// </summary>
    public MonitoredItem(MonitoredItem template, bool copyEventHandlers, bool copyClientHandle) { }

    public NodeId StartNodeId { get; set; } = NodeId.Parse("i=0");

    public uint AttributeId { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public int SamplingInterval { get; set; }

    public uint QueueSize { get; set; }

    public bool DiscardOldest { get; set; }

    public MonitoredItemStatus Status { get; } = new();

    public event MonitoredItemNotificationEventHandler? Notification;

    internal void Raise(DataValue value)
        => Notification?.Invoke(this, new MonitoredItemNotificationEventArgs(new MonitoredItemNotification { Value = value }));
}

/// <summary>Retries a lost session after the given delay until the server is back.</summary>
public sealed class SessionReconnectHandler : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private int _reconnecting;

    /// <summary>
    /// This stub ignores reconnectAbort and maxReconnectPeriod and retries at a fixed period. The
    /// OPC UA library uses maxReconnectPeriod to lengthen the delay between tries.
    /// </summary>
    public SessionReconnectHandler(TelemetryContextBase telemetry, bool reconnectAbort, int maxReconnectPeriod) { }

    public ISession? Session { get; private set; }

    public void BeginReconnect(ISession session, int reconnectPeriod, EventHandler callback)
    {
        if (Interlocked.Exchange(ref _reconnecting, 1) == 1)
            return;
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(reconnectPeriod, _stop.Token);
                    await ((Session)session).ReconnectAsync(_stop.Token);
                    Session = session;
                    Volatile.Write(ref _reconnecting, 0);
                    callback(this, EventArgs.Empty);
                    return;
                }
                catch (Exception) when (!_stop.IsCancellationRequested)
                {
                    // The server is still away; try again after the delay.
                }
                catch (Exception)
                {
                    return;
                }
            }
        });
    }

    public void Dispose() => _stop.Cancel();
}

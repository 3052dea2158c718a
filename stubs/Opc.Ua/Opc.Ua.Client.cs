// Stand-in for the OPC Foundation OPC UA client library (namespace Opc.Ua.Client), which no registry
// here serves. It holds only the members that the Bridge program calls.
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

    public Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
        bool updateBeforeConnect, string sessionName, uint sessionTimeout, UserIdentity identity,
        IList<string>? preferredLocales, CancellationToken ct)
        => throw new NotSupportedException("OPC UA is not available yet in this stand-in");
}

public class Subscription
{
    public Subscription() { }

    public Subscription(Subscription template, bool copyEventHandlers) { }

    public string DisplayName { get; set; } = string.Empty;

    public bool PublishingEnabled { get; set; }

    public int PublishingInterval { get; set; }

    public uint KeepAliveCount { get; set; }

    public uint LifetimeCount { get; set; }

    public MonitoredItem DefaultItem { get; } = new();

    public Task CreateAsync(CancellationToken ct) => throw new NotSupportedException("OPC UA is not available yet in this stand-in");

    public void AddItem(MonitoredItem item) { }

    public Task ApplyChangesAsync(CancellationToken ct) => throw new NotSupportedException("OPC UA is not available yet in this stand-in");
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

    public MonitoredItem(MonitoredItem template, bool copyEventHandlers, bool copyClientHandle) { }

    public NodeId StartNodeId { get; set; } = NodeId.Parse("i=0");

    public uint AttributeId { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public int SamplingInterval { get; set; }

    public uint QueueSize { get; set; }

    public bool DiscardOldest { get; set; }

    public MonitoredItemStatus Status { get; } = new();

    public event MonitoredItemNotificationEventHandler? Notification;
}

public sealed class SessionReconnectHandler : IDisposable
{
    public SessionReconnectHandler(TelemetryContextBase telemetry, bool reconnectAbort, int maxReconnectPeriod) { }

    public ISession? Session { get; private set; }

    public void BeginReconnect(ISession session, int reconnectPeriod, EventHandler callback)
        => throw new NotSupportedException("OPC UA is not available yet in this stand-in");

    public void Dispose() { }
}

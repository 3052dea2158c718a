/*
 * Reads an OPC DA server through COM interfaces as a source only. StartAsync creates the server
 * object, adds one active group and starts a poll loop at the update rate the server grants.
 * SubscribeAsync adds each channel as an item in that group and records its server handle. Each
 * poll reads all recorded items from the group cache in one call and publishes each value whose
 * quality passes QualityAccepted. StopAsync stops the loop, removes the items and the group, then
 * releases the COM objects.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Strings;

namespace App;

/// <summary>
/// OPC DA source over COM: one active group at the update rate, one item a channel, read from the
/// cache every update-rate ms; each value whose quality the setting accepts is published.
/// COM activation exists only on Windows.
/// </summary>
internal class PersistentGreaterAlert : MessageBridge
{
    /// <summary>
    /// Only the top two bits of the quality word carry its status: 0xD8 &amp; 0xC0 = 0xC0 counts as
    /// good, 0x44 &amp; 0xC0 = 0x40 as uncertain.
    /// </summary>
    private const int QualityMask = 0xC0;
    private const int QualityGood = 0xC0;
    private const int QualityUncertain = 0x40;

    private readonly string _progId;
    private readonly string? _host;
    private readonly int _updateRate;
    private readonly string _quality;
    /// <summary>
    /// The server handle paired with the item id; locked because SubscribeAsync and the poll loop
    /// use it on different threads.
    /// </summary>
    private readonly List<(int Handle, string Item)> _items = new();
    private readonly PollLoop _poll = new();
    /// <summary>
    /// Set by StartAsync and released and cleared by StopAsync; SubscribeAsync and PollAsync need
    /// it set.
    /// </summary>
    private IOPCServer? _server;
    private object? _group;
    private int _groupHandle;

    public PersistentGreaterAlert(string progId, string? host, string? updateRate, string? quality, IReadOnlyList<string> items)
        : base(items)
    {
        if (string.IsNullOrWhiteSpace(progId))
            throw new FormatException("[opcda] 'prog-id' is required");
        // Default 1000 ms; zero, negative or non-numeric values throw.
        var rate = 1000;
        if (!string.IsNullOrWhiteSpace(updateRate) && (!int.TryParse(updateRate, out rate) || rate <= 0))
            throw new FormatException("[opcda] 'update-rate' must be a positive whole number of milliseconds");
        // Trimmed and lower-cased, so the setting's case does not matter; a blank setting takes
        // the same value as the first accepted choice.
        var q = string.IsNullOrWhiteSpace(quality) ? StringTable.GetText249() : quality.Trim().ToLowerInvariant();
        if (q != StringTable.GetText249() && q != StringTable.GetText250() && q != StringTable.GetText251())
            throw new FormatException("[opcda] 'quality' must be all, good or good-or-uncertain");

        _progId = progId.Trim();
        // A null host makes the COM lookup use the local machine.
        _host = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        _updateRate = rate;
        _quality = q;
        Log2.LogInformation($"[opcda] server {_progId} on {_host ?? "localhost"}");
    }

    /// <summary>
    /// Creates the OPC DA server object through COM; on other systems than Windows this throws
    /// PlatformNotSupportedException.
    /// </summary>
    protected virtual object CreateServer(string progId, string? host)
        => Activator.CreateInstance(Type.GetTypeFromProgID(progId, host, true)!)!;

    public override Task StartAsync(CancellationToken ct = default)
    {
        // CreateServer is virtual, so a derived class can supply the server object.
        _server = (IOPCServer)CreateServer(_progId, _host);
        var iid = typeof(IOPCItemMgt).GUID;
        _server.AddGroup(StringTable.GetText318(), true, _updateRate, 1, 0, 0, 0, out _groupHandle, out var revisedRate, ref iid, out _group);
        // The server may revise the requested rate: asking 500 ms and getting 1000 ms makes the
        // loop poll every 1000 ms; a revised 0 keeps 500 ms.
        var rate = revisedRate > 0 ? revisedRate : _updateRate;
        // This lambda returns the fixed group rate, so the base Interval is not used by this
        // source.
        _poll.Start(() => rate, PollAsync, "[opcda] read failed: ");
        SetRunning(true);
        Log2.LogInformation($"[opcda] connected, update rate {revisedRate} ms");
        return Task.CompletedTask;
    }

    public override async Task StopAsync()
    {
        SetRunning(false);
        // The loop is stopped first so no read runs against a group that is being removed.
        await _poll.StopAsync();
        if (_group is IOPCItemMgt itemManagement)
        {
            int[] handles;
            lock (_items)
                handles = _items.Select(i => i.Handle).ToArray();
            if (handles.Length > 0)
                itemManagement.RemoveItems(handles.Length, handles, out _);
        }
        _server?.RemoveGroup(_groupHandle, true);
        // Both objects are released through Marshal so their COM references end here.
        foreach (var comObject in new[] { _group, _server })
            if (comObject is not null && Marshal.IsComObject(comObject))
                Marshal.ReleaseComObject(comObject);
        _group = null;
        _server = null;
        Log2.LogInformation("[opcda] disconnected");
    }

    public override Task SubscribeAsync(string channel)
    {
        // The client handle is the item count plus one.
        var definition = new OPCITEMDEF { szAccessPath = string.Empty, szItemID = channel, bActive = 1, hClient = _items.Count + 1 };
        ((IOPCItemMgt)_group!).AddItems(1, [definition], out var results, out var errors);
        // A rejected item is logged and never added, so it is never polled.
        if (errors[0] != 0)
            Log2.LogError($"[opcda] item {channel}: {ErrorText(errors[0])}");
        else
            lock (_items)
                _items.Add((results[0].hServer, channel));
        return Task.CompletedTask;
    }

    /// <summary>OPC DA is read only; DeviceFactory makes it a source alone.</summary>
    public override Task DeliverAsync(BridgeMessage message) => throw new NotSupportedException("[opcda] is a source only");

    private Task PollAsync(CancellationToken ct)
    {
        (int Handle, string Item)[] items;
        lock (_items)
            items = _items.ToArray();
        // With no items the COM read is skipped.
        if (items.Length == 0)
            return Task.CompletedTask;
        ((IOPCSyncIO)_group!).Read(OPCDATASOURCE.OPC_DS_CACHE, items.Length, items.Select(i => i.Handle).ToArray(), out var states, out var errors);
        for (var i = 0; i < items.Length; i++)
        {
            // A per-item error is logged while the other items are still handled.
            if (errors[i] != 0)
                Log2.LogError($"[opcda] item {items[i].Item}: {ErrorText(errors[i])}");
            else if (QualityAccepted(states[i].wQuality))
                Publish(items[i].Item, Convert.ToString(states[i].vDataValue, CultureInfo.InvariantCulture) ?? string.Empty);
        }
        return Task.CompletedTask;
    }

    private bool QualityAccepted(short quality)
    {
        // Every setting accepts good quality; the setting shared with the blank default accepts
        // every quality, and the third setting also accepts uncertain.
        var q = quality & QualityMask;
        return _quality == StringTable.GetText249()
               || q == QualityGood
               || (_quality == StringTable.GetText251() && q == QualityUncertain);
    }

    /// <summary>The server's text for an error code, else the code in hex.</summary>
    private string ErrorText(int error)
    {
        // Any failure of GetErrorString falls back to hex: error -1 gives "0xFFFFFFFF".
        try
        {
            _server!.GetErrorString(error, 0, out var text);
            return text;
        }
        catch (Exception)
        {
            return "0x" + error.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}

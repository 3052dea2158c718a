/*
 * Connects the bridge to an OPC UA server: it reads values from server nodes into the bridge and
 * writes bridge messages back to nodes. The constructor checks and normalizes every setting before
 * any field is set, so a bad value throws FormatException and no half-configured bridge is
 * created. StartAsync must run before SubscribeAsync or DeliverAsync, which throw without a
 * session. StartAsync picks a server endpoint that matches the chosen security, opens a session
 * and creates one subscription. Each subscribed node adds a monitored item, and its notifications
 * pass a quality filter before being published. Keep-alive failures hand the session to a
 * reconnect handler, and StopAsync tears everything down.
 */
using System.Collections.Concurrent;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using Strings;

namespace App;

internal class OpcUaClientBridge : MessageBridge
{
    private readonly string endpointUrl;
    private readonly string appName;
    private readonly MessageSecurityMode securityMode;
    private readonly string securityPolicyUri;
    private readonly string? username, password;
    private readonly bool autoAcceptCerts;
    private readonly string pkiRoot;
    private readonly uint sessionTimeoutMs;
    private readonly int keepAliveMs, publishingMs, samplingMs;
    private readonly uint queueSize;
    private readonly StatusFilter qualityPolicy;
    /// <summary>
    /// Built on the first StartAsync and reused on later starts, so certificate setup runs once per
    /// instance.
    /// </summary>
    private ApplicationConfiguration? appConfig;
    /// <summary>
    /// Absolute form of pkiRoot. It is set while the configuration is built, and the certificate
    /// callback uses it to name store folders in its error log.
    /// </summary>
    private string? pkiStoreRoot;
    private ISession? session;
    private Subscription? subscription;
    private SessionReconnectHandler? reconnectHandler;
    private readonly object monitoredItemsLock = new();
    /// <summary>
    /// Keyed by the channel string as the caller passed it, with ordinal comparison. It guards
    /// against adding a second monitored item for the same node.
    /// </summary>
    private readonly Dictionary<string, MonitoredItem> monitoredItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a node id string to the built-in type read from the server. It lets DeliverAsync skip
    /// the DataType read on every write after the first to a node.
    /// </summary>
    private readonly ConcurrentDictionary<string, BuiltInType> builtInTypeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile because keep-alive callbacks read it on SDK threads while StopAsync and StartAsync
    /// set it.
    /// </summary>
    private volatile bool disposing;

    public OpcUaClientBridge(string url, string name, string security, string policy,
        string? user, string? pass, string? autoAccept, string? pkiDir, string? sessionTimeout,
        string? keepAlive, string? publishing, string? sampling, string? quality,
        IReadOnlyList<string>? channels = null)
        : base(channels)
    {
        // Each Parse/TryParse check here throws FormatException with its own message. A blank
        // optional argument keeps its default instead of failing.
        if (string.IsNullOrWhiteSpace(url))
            throw new FormatException(StringTable.GetText269());
        // The URL must be absolute and its scheme must match one fixed scheme by ordinal
        // comparison. Uri normalizes the scheme to lower case, so upper-case input still matches.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)
            || !string.Equals(parsed.Scheme, StringTable.GetText270(), StringComparison.Ordinal))
            throw new FormatException(StringTable.GetText271());

        // With no security argument, the mode defaults to SignAndEncrypt.
        var mode = MessageSecurityMode.SignAndEncrypt;
        if (!string.IsNullOrWhiteSpace(security))
            mode = security.Trim().ToLowerInvariant() switch
            {
                var v when v == StringTable.GetText272() => MessageSecurityMode.None,
                var v when v == StringTable.GetText273() => MessageSecurityMode.Sign,
                var v when v == StringTable.GetText274() => MessageSecurityMode.SignAndEncrypt,
                _ => throw new FormatException(StringTable.GetText275())
            };

        // With no policy argument, this default URI is used. It is the same URI chosen by one of
        // the named options below.
        var policyUri = StringTable.GetText276();
        if (!string.IsNullOrWhiteSpace(policy))
            policyUri = policy.Trim().ToLowerInvariant() switch
            {
                var v when v == StringTable.GetText272() => StringTable.GetText280(),
                var v when v == StringTable.GetText277() => StringTable.GetText276(),
                var v when v == StringTable.GetText278() => StringTable.GetText281(),
                var v when v == StringTable.GetText279() => StringTable.GetText282(),
                _ => throw new FormatException(StringTable.GetText283())
            };
        // The policy name that maps to GetText280 shares its name with the None security mode.
        // That policy is only allowed when the mode is None, so Sign or SignAndEncrypt with it is
        // rejected.
        if (mode != MessageSecurityMode.None && policyUri == StringTable.GetText280())
            throw new FormatException(StringTable.GetText284());

        var accept = false;
        // Only an explicit true enables auto-accept. A blank value leaves it false, and any text
        // bool.TryParse rejects throws.
        if (!string.IsNullOrWhiteSpace(autoAccept) && !bool.TryParse(autoAccept, out accept))
            throw new FormatException(StringTable.GetText158());
        if (accept)
            Log2.LogWarning(StringTable.GetText159());

        // Timeouts are given in seconds and stored in milliseconds. The publishing and sampling
        // intervals are already in milliseconds.
        var sessionTimeoutSeconds = 60;
        if (!string.IsNullOrWhiteSpace(sessionTimeout))
        {
            if (!int.TryParse(sessionTimeout, out sessionTimeoutSeconds) || sessionTimeoutSeconds <= 0)
                throw new FormatException(StringTable.GetText285());
        }

        var keepAliveSeconds = 5;
        if (!string.IsNullOrWhiteSpace(keepAlive))
        {
            if (!int.TryParse(keepAlive, out keepAliveSeconds) || keepAliveSeconds <= 0)
                throw new FormatException(StringTable.GetText286());
        }

        var publishingInterval = 1000;
        if (!string.IsNullOrWhiteSpace(publishing))
        {
            if (!int.TryParse(publishing, out publishingInterval) || publishingInterval <= 0)
                throw new FormatException(StringTable.GetText287());
        }

        var samplingInterval = 1000;
        if (!string.IsNullOrWhiteSpace(sampling))
        {
            if (!int.TryParse(sampling, out samplingInterval) || samplingInterval <= 0)
                throw new FormatException(StringTable.GetText288());
        }

        var qualityFilter = StatusFilter.AcceptAll;
        if (!string.IsNullOrWhiteSpace(quality))
            qualityFilter = quality.Trim().ToLowerInvariant() switch
            {
                var v when v == StringTable.GetText249() => StatusFilter.AcceptAll,
                var v when v == StringTable.GetText250() => StatusFilter.GoodOnly,
                var v when v == StringTable.GetText251() => StatusFilter.GoodOrUncertain,
                _ => throw new FormatException(StringTable.GetText252())
            };

        endpointUrl = parsed.ToString();
        // A blank name gets a fixed prefix plus a fresh GUID, so each unnamed instance gets a
        // different application name.
        appName = string.IsNullOrWhiteSpace(name) ? StringTable.GetText242() + Guid.NewGuid().ToString() : name;
        securityMode = mode;
        securityPolicyUri = policyUri;
        username = string.IsNullOrWhiteSpace(user) ? null : user.Trim();
        // A blank password is replaced by a fixed text. The password is only used when a username
        // is set.
        password = string.IsNullOrWhiteSpace(pass) ? StringTable.GetText103() : pass.Trim();
        autoAcceptCerts = accept;
        pkiRoot = string.IsNullOrWhiteSpace(pkiDir) ? StringTable.GetText289() : pkiDir.Trim();
        // For example, the 60-second default becomes 60000 ms.
        sessionTimeoutMs = (uint)(sessionTimeoutSeconds * 1000);
        keepAliveMs = keepAliveSeconds * 1000;
        publishingMs = publishingInterval;
        samplingMs = samplingInterval;
        // The queue holds two publishing intervals' worth of samples. Publishing 1000 and sampling
        // 300 gives ceil(3.33)=4, so 8. Equal intervals give 2. Sampling slower than publishing
        // also gives ceil(<1)=1, so 2.
        queueSize = (uint)Math.Max(1, (int)Math.Ceiling(publishingMs / (double)samplingMs) * 2);
        qualityPolicy = qualityFilter;
        Log2.LogInformation(StringTable.GetText290() + endpointUrl);
    }

    public override async Task StartAsync(CancellationToken cancel = default)
    {
        Log2.LogInformation(StringTable.GetText412() + endpointUrl + StringTable.GetText257());
        // A start after a stop lets keep-alive failures reconnect again.
        disposing = false;
        // pkiStoreRoot is set only inside BuildAppConfigAsync, so it stays null until the first
        // start.
        appConfig ??= await BuildAppConfigAsync(cancel);

        // Asks the server for its endpoints before the session exists, so a server without a
        // matching security setup fails here with the requested mode and policy in the message.
        var ep = await SelectEndpointAsync(cancel);
        var cfg = EndpointConfiguration.Create(appConfig);
        var endpoint = new ConfiguredEndpoint(null, ep, cfg);
        // Without a username the session is anonymous. Otherwise the password is sent as UTF-8
        // bytes.
        var identity = username is null
            ? new UserIdentity()
            : new UserIdentity(username, System.Text.Encoding.UTF8.GetBytes(password!));

        var factory = new DefaultSessionFactory(new LoggingTelemetryContext());
        // The session timeout is passed in milliseconds, as converted in the constructor.
        session = await factory.CreateAsync(appConfig, endpoint, false, appName,
            sessionTimeoutMs, identity, null, cancel);
        session.KeepAliveInterval = keepAliveMs;
        // The handler is attached after the session exists. StopAsync and OnSessionReconnected
        // detach and attach it to match whichever session is current.
        session.KeepAlive += OnSessionKeepAlive;

        // Copies the session's default subscription settings, then overrides the publishing
        // interval and keep-alive count. LifetimeCount 0 is passed as given.
        subscription = new Subscription(session.DefaultSubscription, false)
        {
            DisplayName = appName,
            PublishingEnabled = true,
            PublishingInterval = publishingMs,
            KeepAliveCount = 10,
            LifetimeCount = 0
        };
        // The subscription is added to the session before CreateAsync so it can be created on the
        // server through that session.
        session.AddSubscription(subscription);
        await subscription.CreateAsync(cancel);

        SetRunning(true);
        Log2.LogInformation(StringTable.GetText413());
    }

    private async Task<ApplicationConfiguration> BuildAppConfigAsync(CancellationToken cancel)
    {
        // A relative PKI path is resolved against the application's base directory, not the
        // working directory. For example, "pki" becomes BaseDirectory/pki.
        var root = Path.IsPathRooted(pkiRoot) ? pkiRoot : Path.GetFullPath(pkiRoot, AppContext.BaseDirectory);
        pkiStoreRoot = root;

        var appInstance = new ApplicationInstance(new LoggingTelemetryContext())
        {
            ApplicationName = StringTable.GetText318(),
            ApplicationType = ApplicationType.Client
        };

        var certificates = ApplicationConfigurationBuilder.CreateDefaultApplicationCertificates(
            StringTable.GetText404() + Environment.MachineName, StringTable.GetText405(), Path.Combine(root, StringTable.GetText406()));

        var builder = appInstance.Build(StringTable.GetText407() + Environment.MachineName + StringTable.GetText408(),
                StringTable.GetText409())
            .AsClient()
            .AddSecurityConfiguration(certificates, root, null)
            .SetAutoAcceptUntrustedCertificates(false);

        // The own-certificate folder is listed before and after the certificate check. The
        // difference shows which certificate files the check created.
        var ownCertsDir = Path.Combine(root, StringTable.GetText406(), StringTable.GetText297());
        var existingFiles = Directory.Exists(ownCertsDir)
            ? new HashSet<string>(Directory.GetFiles(ownCertsDir))
            : new HashSet<string>();

        var cfg = await builder.CreateAsync(cancel);
        // The validation handler is attached before the certificate check and before any
        // connection, so it also sees server certificates during discovery and session creation.
        cfg.CertificateValidator.CertificateValidation += OnCertificateValidation;
        // If the instance certificate cannot be found or created, startup stops here with
        // InvalidOperationException.
        if (!await appInstance.CheckApplicationInstanceCertificatesAsync(true, 240, cancel))
            throw new InvalidOperationException(StringTable.GetText410());

        if (Directory.Exists(ownCertsDir))
        {
            foreach (var file in Directory.GetFiles(ownCertsDir))
            {
                if (!existingFiles.Contains(file))
                    Log2.LogDebug(StringTable.GetText411() + file);
            }
        }
        return cfg;
    }

    private void OnCertificateValidation(Opc.Ua.CertificateValidator sender, CertificateValidationEventArgs e)
    {
        // Auto-accept applies only to the untrusted-certificate error. Any other validation error
        // is left unaccepted, even with auto-accept on.
        if (autoAcceptCerts && e.Error.StatusCode == StatusCodes.BadCertificateUntrusted)
        {
            e.Accept = true;
            Log2.LogWarning(StringTable.GetText291() + e.Certificate.Subject + StringTable.GetText292());
            return;
        }

        // Without auto-accept, an untrusted server certificate stays rejected. The log names two
        // store folders under the PKI root, which tells the operator where to move the
        // certificate.
        if (e.Error.StatusCode == StatusCodes.BadCertificateUntrusted && pkiStoreRoot is not null)
            Log2.LogError($"{StringTable.GetText293()}{e.Certificate.Subject}{StringTable.GetText294()}"
                + $"{StringTable.GetText295()}{Path.Combine(pkiStoreRoot, StringTable.GetText296(), StringTable.GetText297())}{StringTable.GetText298()}"
                + $"{StringTable.GetText299()}{Path.Combine(pkiStoreRoot, StringTable.GetText300(), StringTable.GetText297())}{StringTable.GetText301()}");
    }

    private async Task<EndpointDescription> SelectEndpointAsync(CancellationToken cancel)
    {
        var cfg = EndpointConfiguration.Create(appConfig);
        using var client = await DiscoveryClient.CreateAsync(appConfig!, new Uri(endpointUrl), cfg, DiagnosticsMasks.None, cancel);
        var endpoints = await client.GetEndpointsAsync(null, cancel);
        // The server's order decides between several matching endpoints, because the first match
        // wins.
        return endpoints.FirstOrDefault(MatchesSecurity)
            ?? throw new InvalidOperationException(StringTable.GetText428()
                + endpointUrl + StringTable.GetText429() + securityMode
                + StringTable.GetText430() + securityPolicyUri + StringTable.GetText3());
    }

    /// <summary>
    /// In None mode the policy URI is not compared, because an unsecured endpoint is matched on
    /// mode alone.
    /// </summary>
    private bool MatchesSecurity(EndpointDescription ep)
        => ep.SecurityMode == securityMode
            && (securityMode == MessageSecurityMode.None
                || string.Equals(ep.SecurityPolicyUri, securityPolicyUri, StringComparison.Ordinal));

    public override async Task StopAsync()
    {
        // Set first, so a keep-alive failure that arrives during teardown does not start a
        // reconnect.
        disposing = true;
        SetRunning(false);
        // The reconnect handler is disposed before the session closes, so a reconnect in progress
        // does not replace the session being torn down.
        reconnectHandler?.Dispose();
        reconnectHandler = null;
        if (session is not null)
        {
            session.KeepAlive -= OnSessionKeepAlive;
            try
            {
                await session.CloseAsync(CancellationToken.None);
            }
            catch
            {
                //Best-effort teardown.
            }
            session.Dispose();
            session = null;
        }
        // The subscription belonged to the closed session, so only the reference is dropped. A
        // later StartAsync creates a new one.
        subscription = null;
        lock (monitoredItemsLock)
            monitoredItems.Clear();
        // Cached data types are cleared because the next session may reach a server whose nodes
        // differ.
        builtInTypeCache.Clear();
        Log2.LogInformation(StringTable.GetText414());
    }

    private void OnSessionKeepAlive(ISession s, KeepAliveEventArgs e)
    {
        // Ignores keep-alives from a session that has been replaced or closed, so a stale session
        // cannot change the running state.
        if (session is null || !ReferenceEquals(s, session))
            return;
        if (!ServiceResult.IsBad(e.Status))
        {
            SetRunning(true);
            return;
        }
        // A bad keep-alive marks the bridge stopped before any reconnect is tried. The state
        // returns to running on a good keep-alive or on a successful reconnect.
        SetRunning(false);
        if (disposing)
            return;
        Log2.LogWarning(StringTable.GetText305() + endpointUrl + StringTable.GetText245() + e.Status + StringTable.GetText246());
        // A single handler is created on the first failure and reused for later ones. The 2000 ms
        // passed to BeginReconnect is the reconnect period.
        reconnectHandler ??= new SessionReconnectHandler(new LoggingTelemetryContext(), true, 30000);
        reconnectHandler.BeginReconnect(session, 2000, OnSessionReconnected);
    }

    private void OnSessionReconnected(object? sender, EventArgs e)
    {
        // Ignores callbacks from a handler that StopAsync has already disposed and cleared.
        if (sender is not SessionReconnectHandler h || !ReferenceEquals(h, reconnectHandler)) return;
        var newSession = h.Session;
        if (newSession is null) return;
        // The handler may either reactivate the same session or return a new one. The session is
        // swapped, and the keep-alive handler attached, only in the new-session case.
        if (!ReferenceEquals(session, newSession))
        {
            var oldSession = session;
            session = newSession;
            session.KeepAlive += OnSessionKeepAlive;
            oldSession?.Dispose();
        }
        SetRunning(true);
        Log2.LogInformation(StringTable.GetText306());
    }

    public override async Task SubscribeAsync(string channel)
    {
        if (session is null || subscription is null)
            throw new InvalidOperationException(StringTable.GetText416());

        // The check and the insertion take separate locks, so two concurrent calls for the same
        // channel can both pass this check. The insertion then keeps only the first item.
        lock (monitoredItemsLock)
        {
            if (monitoredItems.ContainsKey(channel))
                return;
        }

        // NodeId.Parse runs here, so a malformed channel throws before anything is stored or sent
        // to the server.
        var item = new MonitoredItem(subscription.DefaultItem, false, false)
        {
            StartNodeId = NodeId.Parse(channel),
            AttributeId = Attributes.Value,
            DisplayName = channel,
            SamplingInterval = samplingMs,
            QueueSize = queueSize,
            DiscardOldest = true
        };
        // The handler is attached before the item is added to the server, so no early notification
        // is missed.
        item.Notification += OnMonitoredItemNotification;
        lock (monitoredItemsLock)
        {
            if (!monitoredItems.TryAdd(channel, item))
                return;
        }
        subscription.AddItem(item);
        // The item exists on the server only after ApplyChangesAsync. The debug log compares the
        // requested queue size with the size the server granted.
        await subscription.ApplyChangesAsync(CancellationToken.None);
        Log2.LogDebug(StringTable.GetText417() + channel + StringTable.GetText418() + queueSize + StringTable.GetText419() + item.Status.QueueSize + StringTable.GetText202());
    }

    private void OnMonitoredItemNotification(MonitoredItem item, MonitoredItemNotificationEventArgs e)
    {
        // Runs on an SDK callback thread, so any exception is logged here instead of being passed
        // up.
        try
        {
            if (e.NotificationValue is not MonitoredItemNotification notification)
                return;
            var dataValue = notification.Value;
            // Values that fail the quality policy are logged and dropped, never published.
            if (!QualityAccepted(dataValue.StatusCode))
            {
                Log2.LogWarning(StringTable.GetText302() + item.StartNodeId + StringTable.GetText303() + dataValue.StatusCode + StringTable.GetText72());
                return;
            }
            // Published under the node id's string form. A null value becomes an empty payload.
            Publish(item.StartNodeId.ToString()!, dataValue.Value?.ToString() ?? string.Empty);
        }
        catch (Exception ex)
        {
            Log2.LogError(StringTable.GetText304() + ex.Message);
        }
    }

    /// <summary>
    /// An unknown filter value rejects every sample.
    /// </summary>
    private bool QualityAccepted(StatusCode code) => qualityPolicy switch
    {
        StatusFilter.AcceptAll => true,
        StatusFilter.GoodOnly => StatusCode.IsGood(code),
        StatusFilter.GoodOrUncertain => StatusCode.IsGood(code) || StatusCode.IsUncertain(code),
        _ => false
    };

    public override async Task DeliverAsync(BridgeMessage message)
    {
        // Unlike SubscribeAsync, this also rejects a session that exists but is currently
        // disconnected.
        if (session is null || !session.Connected)
            throw new InvalidOperationException(StringTable.GetText416());

        var nodeId = NodeId.Parse(message.Channel);
        // The payload is text, so the node's built-in type is needed first. For example, a node of
        // type Double gets the payload "1.5" cast to a double.
        var type = await GetBuiltInTypeAsync(nodeId, CancellationToken.None);
        object? typed;
        try
        {
            typed = TypeInfo.Cast(message.Payload, type);
        }
        catch (Exception ex)
        {
            // Cast failures are rethrown as FormatException, with the payload, target type and
            // channel in the message and the original exception kept as inner.
            throw new FormatException(StringTable.GetText420() + message.Payload + StringTable.GetText421() + type + StringTable.GetText422() + message.Channel + StringTable.GetText423() + ex.Message, ex);
        }
        var writeValue = new WriteValue
        {
            NodeId = nodeId,
            AttributeId = Attributes.Value,
            Value = new DataValue(new Variant(typed))
        };
        var response = await session.WriteAsync(null, new WriteValueCollection { writeValue }, CancellationToken.None);
        // One WriteValue is sent, so the single result is at index 0.
        var status = response.Results[0];
        Log2.LogDebug(StringTable.GetText424() + message.Channel + StringTable.GetText425() + status + StringTable.GetText72());
        // Only a Bad status throws. Good and Uncertain results count as delivered.
        if (StatusCode.IsBad(status))
            throw new InvalidOperationException(StringTable.GetText426() + message.Channel + StringTable.GetText427() + status);
    }

    private async Task<BuiltInType> GetBuiltInTypeAsync(NodeId nodeId, CancellationToken cancel)
    {
        var key = nodeId.ToString()!;
        // Concurrent misses for the same node each read from the server. The later store
        // overwrites the earlier one with the same type.
        if (builtInTypeCache.TryGetValue(key, out var cached))
            return cached;

        var response = await session!.ReadAsync(null, 0, TimestampsToReturn.Neither,
            new ReadValueIdCollection { new ReadValueId { NodeId = nodeId, AttributeId = Attributes.DataType } },
            cancel);
        var dataType = response.Results[0];
        // A failed read, or a value that is not a NodeId, throws and is not cached, so the next
        // write to that node reads again.
        if (StatusCode.IsBad(dataType.StatusCode) || dataType.Value is not NodeId dataTypeId)
            throw new InvalidOperationException(StringTable.GetText415() + key + StringTable.GetText3());
        var resolved = TypeInfo.GetBuiltInType(dataTypeId);
        builtInTypeCache[key] = resolved;
        return resolved;
    }

    /// <summary>
    /// Chooses which status codes QualityAccepted lets through to Publish. It is set once from the
    /// constructor's quality argument.
    /// </summary>
    private enum StatusFilter
    {
        AcceptAll = 0,
        GoodOnly = 1,
        GoodOrUncertain = 2
    }
}

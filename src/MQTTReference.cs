/*
 * Bridges messages to and from an MQTT broker through one MQTTnet client whose options are built
 * once in the constructor. StartAsync connects; SubscribeAsync records each channel and subscribes
 * prefix + channel; incoming messages go through OnMessageReceivedAsync into the base Publish.
 * DeliverAsync publishes outgoing messages with the configured QoS and retain flag. On an
 * unexpected disconnect, OnDisconnectedAsync clears the running flag and starts
 * ReconnectLoopAsync, which reconnects and renews every recorded subscription. The _stopping flag,
 * set by StopAsync and cleared by StartAsync, keeps a deliberate disconnect from triggering that
 * loop.
 */
using MQTTnet;
using MQTTnet.Protocol;
using Strings;

namespace App;

/// <summary>
/// MQTT source and target. As a source it subscribes topic-prefix + each topic and publishes
/// the channel as the topic less the prefix; as a target it publishes each payload to
/// topic-prefix + channel. A lost connection is retried by one background loop that waits
/// 1 second before the first attempt and doubles the wait after each failure, up to 30 seconds.
/// </summary>
internal class MQTTReference : MessageBridge
{
    /// <summary>
    /// Built once and reused by both StartAsync and the reconnect loop.
    /// </summary>
    private readonly MqttClientOptions _options;
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Joined with no separator: prefix "plant/" and channel "temp" give topic "plant/temp".
    /// </summary>
    private readonly string _topicPrefix;
    private readonly MqttQualityOfServiceLevel _qos;
    private readonly bool _retain;
    private readonly bool _disableCertificateValidation;
    private readonly CertificateValidator? _caValidator;
    /// <summary>
    /// The single client for this device; its event handlers are attached in the constructor.
    /// </summary>
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    /// <summary>
    /// Channels to resubscribe after a reconnect; locked because SubscribeAsync and the reconnect
    /// loop can run on different threads.
    /// </summary>
    private readonly List<string> _subscribed = new();
    /// <summary>
    /// One slot, taken with a zero timeout, so at most one reconnect loop exists.
    /// </summary>
    private readonly SemaphoreSlim _reconnectLock = new(1, 1);
    /// <summary>
    /// Volatile because the disconnect handler and the reconnect loop read it on other threads.
    /// </summary>
    private volatile bool _stopping;

    private static readonly TimeSpan ReconnectBackoffInitial = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReconnectBackoffMax = TimeSpan.FromSeconds(30);

    public MQTTReference(string host, string? port, string? ssl, string? username, string? password,
        string? clientId, string? topicPrefix, string? qos, string? cleanSession, string? retain,
        string? keepAlive, IReadOnlyList<string>? topics, string? caCertificatePath, string? disableCertificateValidation)
        : base(topics)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new FormatException("[mqtt] 'host' is required");

        // Parsed before the port because it decides the default port.
        var useSsl = ParseBool(ssl, false, "ssl");
        var disableValidation = ParseBool(disableCertificateValidation, false, "disable-certificate-validation");
        if (disableValidation)
            Log2.LogWarning("[mqtt] WARNING: certificate validation disabled - accepting any broker certificate");

        // Defaults are 8883 with TLS and 1883 without; a given port replaces them and must be 1 to
        // 65535.
        var portValue = useSsl ? 8883 : 1883;
        if (!string.IsNullOrWhiteSpace(port) && (!int.TryParse(port, out portValue) || portValue < 1 || portValue > 65535))
            throw new FormatException("[mqtt] invalid 'port'");

        // Default QoS 1; the value is cast straight to the MQTTnet enum, so only 0, 1 or 2 pass.
        var qosValue = 1;
        if (!string.IsNullOrWhiteSpace(qos) && (!int.TryParse(qos, out qosValue) || qosValue < 0 || qosValue > 2))
            throw new FormatException("[mqtt] 'qos' must be 0, 1 or 2");

        // Zero is accepted; only negative or non-numeric values throw.
        var keepAliveSeconds = 60;
        if (!string.IsNullOrWhiteSpace(keepAlive) && (!int.TryParse(keepAlive, out keepAliveSeconds) || keepAliveSeconds < 0))
            throw new FormatException("[mqtt] 'keep-alive' must be a whole number of seconds");

        _host = host.Trim();
        _port = portValue;
        // The prefix is used as given, untrimmed.
        _topicPrefix = topicPrefix ?? string.Empty;
        _qos = (MqttQualityOfServiceLevel)qosValue;
        _retain = ParseBool(retain, false, "retain");
        _disableCertificateValidation = disableValidation;
        _caValidator = CertificateValidator.LoadFromFile(caCertificatePath, useSsl);

        // A blank client id is replaced by a fixed text plus a new Guid, so each instance gets a
        // distinct id; clean session defaults to true.
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(_host, _port)
            .WithClientId(string.IsNullOrWhiteSpace(clientId) ? StringTable.GetText242() + Guid.NewGuid() : clientId.Trim())
            .WithCleanSession(ParseBool(cleanSession, true, "clean-session"))
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(keepAliveSeconds));
        // With a username, a missing password is sent as an empty string.
        if (!string.IsNullOrWhiteSpace(username))
            builder = builder.WithCredentials(username.Trim(), password ?? string.Empty);
        // Without TLS no validation handler is installed; with it, every broker certificate goes
        // through CertificateValidator.Validate with the settings stored above.
        if (useSsl)
            builder = builder.WithTlsOptions(tls => tls
                .UseTls()
                .WithCertificateValidationHandler(e => CertificateValidator.Validate(_disableCertificateValidation, _caValidator, e.Certificate, e.Chain, e.SslPolicyErrors)));
        _options = builder.Build();

        _client.ApplicationMessageReceivedAsync += OnMessageReceivedAsync;
        _client.DisconnectedAsync += OnDisconnectedAsync;
        Log2.LogInformation($"[mqtt] broker {_host}:{_port}");
    }

    public override async Task StartAsync(CancellationToken ct = default)
    {
        // Cleared so that a device started again after StopAsync will reconnect after a lost
        // connection.
        _stopping = false;
        Log2.LogInformation($"[mqtt] connecting to {_host} port {_port}");
        // A failed connect throws to the caller; the device stays not running, so the disconnect
        // handler ignores any event it raises.
        await _client.ConnectAsync(_options, ct);
        SetRunning(true);
        Log2.LogInformation("[mqtt] connected");
    }

    public override async Task StopAsync()
    {
        // Setting _stopping first keeps the disconnect below from starting the reconnect loop.
        _stopping = true;
        SetRunning(false);
        // Disconnecting is skipped when the client is already down, for example mid-reconnect.
        if (_client.IsConnected)
        {
            await _client.DisconnectAsync();
            Log2.LogInformation("[mqtt] disconnected");
        }
    }

    /// <summary>
    /// Recorded before subscribing, so a later reconnect retries this channel even if the subscribe
    /// below throws.
    /// </summary>
    public override async Task SubscribeAsync(string channel)
    {
        lock (_subscribed)
            _subscribed.Add(channel);
        await SubscribeTopicAsync(channel);
    }

    private async Task SubscribeTopicAsync(string channel)
    {
        var options = new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter(_topicPrefix + channel, _qos)
            .Build();
        await _client.SubscribeAsync(options);
        Log2.LogInformation("[mqtt] subscribed to " + _topicPrefix + channel);
    }

    public override async Task DeliverAsync(BridgeMessage message)
    {
        // Every outgoing message uses the same QoS and retain flag.
        var mqttMessage = new MqttApplicationMessageBuilder()
            .WithTopic(_topicPrefix + message.Channel)
            .WithPayload(message.Payload)
            .WithQualityOfServiceLevel(_qos)
            .WithRetainFlag(_retain)
            .Build();
        var result = await _client.PublishAsync(mqttMessage);
        // A non-success reason code throws; the base class catches and logs it.
        if (!result.IsSuccess)
            throw new InvalidOperationException($"[mqtt] publish to {mqttMessage.Topic} failed: {result.ReasonCode}");
    }

    private Task OnMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var topic = e.ApplicationMessage.Topic;
        // Only topics under the prefix were subscribed, so the prefix is cut off as it stands.
        var channel = topic.StartsWith(_topicPrefix, StringComparison.Ordinal) ? topic[_topicPrefix.Length..] : topic;
        // A message with no payload is published as an empty string.
        Publish(channel, e.ApplicationMessage.ConvertPayloadToString() ?? string.Empty);
        return Task.CompletedTask;
    }

    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        // Ignores disconnects caused by StopAsync and any that arrive while not running, such as a
        // failed first connect or one during a reconnect attempt.
        if (_stopping || !IsRunning())
            return Task.CompletedTask;
        // Cleared before the loop starts so its while condition holds and a repeated disconnect
        // event returns early above.
        SetRunning(false);
        Log2.LogWarning($"[mqtt] connection lost: {e.Reason}");
        // Not awaited; the loop catches its own connect failures.
        _ = ReconnectLoopAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reconnects until the client is running again or stopping, then renews the subscriptions.
    /// Only one loop runs at a time; a second call returns at once.
    /// </summary>
    private async Task ReconnectLoopAsync()
    {
        // A zero timeout makes a second caller return at once instead of queuing behind the
        // running loop.
        if (!await _reconnectLock.WaitAsync(0))
            return;

        try
        {
            // Waits grow 1, 2, 4, 8, 16, then 30 and stay at 30 seconds.
            var delay = ReconnectBackoffInitial;
            while (!_stopping && !IsRunning())
            {
                await Task.Delay(delay);
                // A stop during the wait ends the loop here instead of reconnecting.
                if (_stopping)
                    break;
                try
                {
                    // CancellationToken.None keeps reconnection independent of the token given to
                    // StartAsync.
                    await _client.ConnectAsync(_options, CancellationToken.None);
                    // Copied under the lock and subscribed outside it, since awaiting inside a
                    // lock is not allowed.
                    string[] topics;
                    lock (_subscribed)
                        topics = _subscribed.ToArray();
                    foreach (var topic in topics)
                        await SubscribeTopicAsync(topic);
                    // Running is set only after every subscription is renewed; a failed subscribe
                    // goes to the catch and the loop tries again.
                    SetRunning(true);
                    Log2.LogInformation("[mqtt] reconnected");
                }
                catch (Exception ex)
                {
                    Log2.LogWarning($"[mqtt] reconnect failed: {ex.Message}; retrying in {delay.TotalSeconds:F0}s");
                    // Doubles up to the cap: at 16 s the next is min(32, 30) = 30 s.
                    delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, ReconnectBackoffMax.TotalSeconds));
                }
            }
        }
        finally
        {
            // Releasing lets a later lost connection start a new loop.
            _reconnectLock.Release();
        }
    }

    /// <summary>
    /// A blank value gives the default; bool.TryParse accepts "true" or "false" in any case, and
    /// anything else throws.
    /// </summary>
    private static bool ParseBool(string? value, bool defaultValue, string key)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;
        return bool.TryParse(value, out var result)
            ? result
            : throw new FormatException($"[mqtt] invalid '{key}' (must be true or false)");
    }
}

/*
 * Bridges messages to and from PostgreSQL through one NpgsqlDataSource built in the constructor.
 * The constructor merges an optional connection string with the separate settings, checks them and
 * prepares either the INSERT text (writer) or the query (reader). StartAsync opens one connection
 * to prove the settings work. As a reader, SubscribeAsync collects channels and starts a poll loop
 * whose PollAsync reads the channel and payload columns by name and publishes rows of listed
 * channels. As a writer, DeliverAsync runs the prepared INSERT with three parameters.
 */
using Npgsql;
using NpgsqlTypes;

namespace App;

/// <summary>
/// PostgreSQL source and target. As a target each message is one INSERT of channel, payload and
/// timestamp into the table; as a source the query runs every Interval ms and each row whose
/// channel column names one of the channels is published. Npgsql's pool does the reconnecting.
/// </summary>
internal class Reference : MessageBridge
{
    /// <summary>
    /// Used when no columns are configured; order is channel, payload, timestamp.
    /// </summary>
    private static readonly string[] DefaultColumns = ["channel", "payload", "timestamp"];

    private readonly string? _query;
    /// <summary>
    /// Empty for readers, which never call DeliverAsync.
    /// </summary>
    private readonly string _insertSql;
    /// <summary>
    /// Looked up by name in each poll's result.
    /// </summary>
    private readonly string _channelColumn;
    private readonly string _payloadColumn;
    /// <summary>
    /// Locked because SubscribeAsync and the poll loop use it on different threads.
    /// </summary>
    private readonly HashSet<string> _channels = new(StringComparer.Ordinal);
    private readonly bool _disableCertificateValidation;
    private readonly CertificateValidator? _caValidator;
    /// <summary>
    /// Owns the connection pool; disposed in StopAsync.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    private readonly PollLoop _poll = new();

    public Reference(string host, string? port, string? ssl, string? table, string? query, string? database,
        string? username, string? password, string? connectionString, IReadOnlyList<string> columns,
        IReadOnlyList<string>? channels, string? caCertificatePath, string? disableCertificateValidation,
        string? clientCertificate, string? clientKey, string? applicationName, string? clientKeyPassword,
        string? timeout)
        : base(channels)
    {
        // The connection string is the base; each separate setting given below overrides its
        // value.
        var builder = new NpgsqlConnectionStringBuilder(connectionString ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(host))
            builder.Host = host.Trim();
        // The host may come from the connection string alone.
        if (string.IsNullOrWhiteSpace(builder.Host))
            throw new FormatException("[postgresql] 'host' is required");

        if (!string.IsNullOrWhiteSpace(port))
        {
            if (!int.TryParse(port, out var portValue) || portValue < 1 || portValue > 65535)
                throw new FormatException("[postgresql] invalid 'port'");
            builder.Port = portValue;
        }

        // A missing ssl setting means false.
        var useSsl = ParseBool(ssl, "ssl");
        _disableCertificateValidation = ParseBool(disableCertificateValidation, "disable-certificate-validation");
        if (_disableCertificateValidation)
            Log2.LogWarning("[postgresql] WARNING: certificate validation disabled - accepting any server certificate");
        _caValidator = CertificateValidator.LoadFromFile(caCertificatePath, useSsl);
        // Overrides any SslMode in the connection string: Require with ssl, Disable without.
        builder.SslMode = useSsl ? SslMode.Require : SslMode.Disable;

        if (!string.IsNullOrWhiteSpace(database))
            builder.Database = database.Trim();
        if (!string.IsNullOrWhiteSpace(username))
            builder.Username = username.Trim();
        // Checked with IsNullOrEmpty and not trimmed, so spaces in a password are kept.
        if (!string.IsNullOrEmpty(password))
            builder.Password = password;
        if (!string.IsNullOrWhiteSpace(clientCertificate))
            builder.SslCertificate = clientCertificate.Trim();
        if (!string.IsNullOrWhiteSpace(clientKey))
            builder.SslKey = clientKey.Trim();
        if (!string.IsNullOrEmpty(clientKeyPassword))
            builder.SslPassword = clientKeyPassword;
        if (!string.IsNullOrWhiteSpace(applicationName))
            builder.ApplicationName = applicationName.Trim();
        if (!string.IsNullOrWhiteSpace(timeout))
        {
            if (!int.TryParse(timeout, out var seconds) || seconds <= 0)
                throw new FormatException("[postgresql] 'timeout' must be a positive whole number of seconds");
            // Connection and command timeouts use the same seconds; "15" sets both to 15.
            builder.Timeout = seconds;
            builder.CommandTimeout = seconds;
        }

        // Exactly three names are required; ["ch", "val"] throws. The third is used only in the
        // INSERT column list.
        var names = columns.Count == 0 ? DefaultColumns : columns;
        if (names.Count != 3)
            throw new FormatException("[postgresql] 'columns' must name the channel, payload and timestamp columns");
        _channelColumn = names[0];
        _payloadColumn = names[1];

        // A null channel list marks a writer, which needs a table; otherwise a reader, which needs
        // a query.
        if (channels is null)
        {
            if (string.IsNullOrWhiteSpace(table))
                throw new FormatException("[postgresql] 'table' is required for writing");
            // Table "app.log" with default columns gives INSERT INTO "app"."log" ("channel",
            // "payload", "timestamp") VALUES (@channel, @payload, @timestamp).
            _insertSql = $"INSERT INTO {QuoteIdentifier(table.Trim())} ({string.Join(", ", names.Select(QuoteIdentifier))}) VALUES (@channel, @payload, @timestamp)";
        }
        else
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new FormatException("[postgresql] 'query' is required for reading");
            // The query text is used as written, untrimmed.
            _query = query;
            _insertSql = string.Empty;
        }

        var dataSourceBuilder = new NpgsqlDataSourceBuilder(builder.ConnectionString);
        // With TLS, every server certificate goes through CertificateValidator.Validate with the
        // settings stored above.
        if (useSsl)
            dataSourceBuilder.UseSslClientAuthenticationOptionsCallback(options => options.RemoteCertificateValidationCallback
                = (_, certificate, chain, errors) => CertificateValidator.Validate(_disableCertificateValidation, _caValidator, certificate, chain, errors));
        _dataSource = dataSourceBuilder.Build();
        Log2.LogInformation($"[postgresql] server {builder.Host}:{builder.Port}, database {builder.Database}");
    }

    /// <summary>
    /// Quotes a table or column name; a dotted name is quoted part by part (schema.table).
    /// </summary>
    internal static string QuoteIdentifier(string name)
        => string.Join('.', name.Split('.').Select(part => "\"" + part.Replace("\"", "\"\"") + "\""));

    public override async Task StartAsync(CancellationToken ct = default)
    {
        // Opening one connection makes a wrong host, database or password fail the start.
        await using (var connection = await _dataSource.OpenConnectionAsync(ct))
        {
        }
        SetRunning(true);
        Log2.LogInformation("[postgresql] connected");
    }

    public override async Task StopAsync()
    {
        SetRunning(false);
        // Polling is stopped before the data source is disposed so no query uses it afterwards.
        await _poll.StopAsync();
        await _dataSource.DisposeAsync();
        Log2.LogInformation("[postgresql] stopped");
    }

    public override Task SubscribeAsync(string channel)
    {
        lock (_channels)
            _channels.Add(channel);
        _poll.Start(() => Interval, PollAsync, "[postgresql] query failed: ");
        return Task.CompletedTask;
    }

    public override async Task DeliverAsync(BridgeMessage message)
    {
        await using var command = _dataSource.CreateCommand(_insertSql);
        // Unknown lets the server type each value from its column, text or timestamp alike.
        command.Parameters.Add(new NpgsqlParameter("channel", NpgsqlDbType.Unknown) { Value = message.Channel });
        // The timestamp is the ISO text from Publish; the server converts it to the column's type.
        command.Parameters.Add(new NpgsqlParameter("payload", NpgsqlDbType.Unknown) { Value = message.Payload });
        command.Parameters.Add(new NpgsqlParameter("timestamp", NpgsqlDbType.Unknown) { Value = message.Timestamp });
        // A failed insert throws; the base class catches and logs it.
        await command.ExecuteNonQueryAsync();
    }

    private async Task PollAsync(CancellationToken ct)
    {
        await using var command = _dataSource.CreateCommand(_query);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // GetOrdinal throws when the query lacks a configured column; the poll loop logs that and
        // retries next period.
        var channelOrdinal = reader.GetOrdinal(_channelColumn);
        var payloadOrdinal = reader.GetOrdinal(_payloadColumn);
        while (await reader.ReadAsync(ct))
        {
            // Any column type is turned into text before matching, so integer 7 matches channel
            // "7"; SQL NULL never matches.
            var channel = SelectChannel(reader.IsDBNull(channelOrdinal) ? null : Convert.ToString(reader.GetValue(channelOrdinal)));
            if (channel is not null)
                Publish(channel, reader.IsDBNull(payloadOrdinal) ? string.Empty : Convert.ToString(reader.GetValue(payloadOrdinal)) ?? string.Empty);
        }
    }

    /// <summary>The row's channel when it is one of the listed channels, else null.</summary>
    private string? SelectChannel(string? channel)
    {
        lock (_channels)
            return channel is not null && _channels.Contains(channel) ? channel : null;
    }

    /// <summary>
    /// A blank value means false; "true" or "false" in any case is accepted and anything else
    /// throws.
    /// </summary>
    private static bool ParseBool(string? value, string key)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        return bool.TryParse(value, out var result)
            ? result
            : throw new FormatException($"[postgresql] invalid '{key}' (must be true or false)");
    }
}

/*
 * Connects a message bridge to an InfluxDB 1.x server through plain HTTP calls on one HttpClient.
 * StartAsync checks the server with a ping and a SHOW DATABASES query before it marks the device
 * running. When the device reads, SubscribeAsync adds channels to a shared set and starts one poll
 * loop. Each poll runs the configured query through QueryAsync, flattens the JSON answer with
 * ReadRows and publishes only the rows whose channel is in the set. When the device writes,
 * DeliverAsync posts one line built by FormatLine to the write endpoint, with the timestamp in
 * nanoseconds.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace App;

/// <summary>
/// InfluxDB 1.x source and target over its HTTP API. As a target each message is one point
/// <c>measurement,channel=… payload="…" ns</c>; as a source the query runs every Interval ms and
/// each result row of a listed channel is published, payload from its last column.
/// </summary>
internal class InfluxDBReference : MessageBridge
{
    private readonly HttpClient _http;
    private readonly string _database;
    private readonly string _retentionPolicy;
    private readonly string? _measurement;
    private readonly string? _query;
    /// <summary>
    /// Written by SubscribeAsync and read on the poll loop's thread, so both sides lock it; ordinal
    /// comparison makes channel names case sensitive.
    /// </summary>
    private readonly HashSet<string> _channels = new(StringComparer.Ordinal);
    /// <summary>
    /// One loop for all channels; the first SubscribeAsync starts it and later calls leave it
    /// running.
    /// </summary>
    private readonly PollLoop _poll = new();

    public InfluxDBReference(string host, string? port, string? retentionPolicy, string? database,
        string? measurement, string? query, IReadOnlyList<string>? channels)
        : base(channels)
    {
        // Host must be a bare name: a URL (slash) or host:port (colon) is rejected, so the port
        // comes only from the port setting.
        if (string.IsNullOrWhiteSpace(host) || host.Contains('/') || host.Contains(':'))
            throw new FormatException("[influxdb] 'host' is required and must be a host name");
        // Default 8086 applies only when port is blank; TryParse overwrites it otherwise, so
        // "8087" gives 8087 and "0" or "70000" throws.
        var portValue = 8086;
        if (!string.IsNullOrWhiteSpace(port) && (!int.TryParse(port, out portValue) || portValue < 1 || portValue > 65535))
            throw new FormatException("[influxdb] invalid 'port'");
        if (string.IsNullOrWhiteSpace(database))
            throw new FormatException("[influxdb] 'database' is required");
        // A null channel list marks this instance as a writer, which needs a measurement; a list
        // marks a reader, which needs a query.
        if (channels is null && string.IsNullOrWhiteSpace(measurement))
            throw new FormatException("[influxdb] 'measurement' is required for writing");
        if (channels is not null && string.IsNullOrWhiteSpace(query))
            throw new FormatException("[influxdb] 'query' is required for reading");

        _http = new HttpClient { BaseAddress = new UriBuilder("http", host.Trim(), portValue).Uri };
        _database = database.Trim();
        // Empty means no rp parameter is added to query or write URLs.
        _retentionPolicy = retentionPolicy?.Trim() ?? string.Empty;
        _measurement = measurement?.Trim();
        _query = query;
        Log2.LogInformation($"[influxdb] server {_http.BaseAddress}, database {_database}");
    }

    public override async Task StartAsync(CancellationToken ct = default)
    {
        // The ping response is disposed as soon as its status is checked.
        using (var ping = await _http.GetAsync("ping", ct))
        {
            if (!ping.IsSuccessStatusCode)
                throw new InvalidOperationException($"[influxdb] ping failed: {(int)ping.StatusCode} {ping.ReasonPhrase}");
        }
        // Sent without db, since the server-wide list is wanted; those rows carry no channel tag
        // or column, so ReadRows yields Channel null and the database name as the last column.
        using var databases = await QueryAsync("SHOW DATABASES", false, ct);
        if (!ReadRows(databases).Any(row => row.Channel is null && row.Payload == _database))
            throw new InvalidOperationException($"[influxdb] database '{_database}' does not exist");
        // Reached only after both checks pass; any failure above throws and leaves the device not
        // running.
        SetRunning(true);
        Log2.LogInformation("[influxdb] connected");
    }

    public override async Task StopAsync()
    {
        // Running is cleared first, then the poll loop is awaited so no query is in flight when
        // this returns.
        SetRunning(false);
        await _poll.StopAsync();
        Log2.LogInformation("[influxdb] stopped");
    }

    public override Task SubscribeAsync(string channel)
    {
        lock (_channels)
            _channels.Add(channel);
        // The period is read through a lambda on every cycle, so the Interval that ConnectAsync
        // sets is the one used.
        _poll.Start(() => Interval, PollAsync, "[influxdb] query failed: ");
        return Task.CompletedTask;
    }

    public override async Task DeliverAsync(BridgeMessage message)
    {
        // Ticks are 100 ns units, so a timestamp one second after the Unix epoch gives 10,000,000
        // ticks, which is 1,000,000,000 ns.
        var ns = (DateTimeOffset.Parse(message.Timestamp, CultureInfo.InvariantCulture) - DateTimeOffset.UnixEpoch).Ticks * 100;
        // precision=ns tells the server how to read that timestamp; rp is appended only when a
        // retention policy was set.
        var url = "write?db=" + Uri.EscapeDataString(_database)
            + (_retentionPolicy.Length > 0 ? "&rp=" + Uri.EscapeDataString(_retentionPolicy) : string.Empty)
            + "&precision=ns";
        // Writers always have a measurement, because the constructor requires one when no channel
        // list is given.
        using var content = new StringContent(FormatLine(_measurement!, message.Channel, message.Payload, ns), Encoding.UTF8, "text/plain");
        using var response = await _http.PostAsync(url, content);
        // The server's response body becomes the exception text; the base class catches and logs
        // delivery failures.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"[influxdb] write failed: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    /// <summary>
    /// One line of the line protocol, with the measurement, the tag and the string field escaped.
    /// </summary>
    internal static string FormatLine(string measurement, string channel, string payload, long ns)
        => Escape(measurement, ", ") + ",channel=" + Escape(channel, ",= ")
            + " payload=\"" + payload.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" "
            + ns.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Puts a backslash before every character listed in special; Escape("a b,c", ", ") gives "a\
    /// b\,c". Measurements escape comma and space, tags also the equals sign.
    /// </summary>
    private static string Escape(string value, string special)
    {
        var sb = new StringBuilder();
        foreach (var c in value)
        {
            if (special.Contains(c))
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Runs on the poll loop; a thrown query error reaches PollLoop, which logs it and polls again
    /// next period.
    /// </summary>
    private async Task PollAsync(CancellationToken ct)
    {
        using var result = await QueryAsync(_query!, true, ct);
        foreach (var (channel, payload) in ReadRows(result))
        {
            bool listed;
            // The lock is held per row only, so SubscribeAsync is not blocked for the whole
            // result.
            lock (_channels)
                listed = channel is not null && _channels.Contains(channel);
            if (listed)
                Publish(channel!, payload);
        }
    }

    /// <summary>
    /// Returns a JsonDocument that the caller must dispose; on an error it is disposed here before
    /// throwing.
    /// </summary>
    private async Task<JsonDocument> QueryAsync(string query, bool withDatabase, CancellationToken ct)
    {
        // withDatabase is false only for server-wide statements such as SHOW DATABASES.
        var url = "query?q=" + Uri.EscapeDataString(query);
        if (withDatabase)
            url += "&db=" + Uri.EscapeDataString(_database)
                + (_retentionPolicy.Length > 0 ? "&rp=" + Uri.EscapeDataString(_retentionPolicy) : string.Empty);
        using var response = await _http.GetAsync(url, ct);
        // The body is parsed before the status is checked, so an error message in a failed
        // response is still read; a body that is not JSON makes Parse throw.
        var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The server reports a rejected query as an error member, at the top or in a result.
        var error = document.RootElement.TryGetProperty("error", out var top) ? top.GetString()
            : document.RootElement.TryGetProperty("results", out var results)
              && results.EnumerateArray().Select(r => r.TryGetProperty("error", out var e) ? e.GetString() : null).FirstOrDefault(e => e is not null) is { } inner ? inner
            : response.IsSuccessStatusCode ? null : $"{(int)response.StatusCode} {response.ReasonPhrase}";
        // Precedence is the top-level error, then the first per-result error, then the HTTP
        // status.
        if (error is not null)
        {
            document.Dispose();
            throw new InvalidOperationException(error);
        }
        return document;
    }

    /// <summary>
    /// The rows of a query answer: the channel from the series' channel tag or the row's channel
    /// column (null when neither is there), the payload from the row's last column as text.
    /// </summary>
    internal static IEnumerable<(string? Channel, string Payload)> ReadRows(JsonDocument answer)
    {
        // An answer without results yields no rows rather than throwing.
        if (!answer.RootElement.TryGetProperty("results", out var results))
            yield break;
        foreach (var result in results.EnumerateArray())
        {
            if (!result.TryGetProperty("series", out var seriesList))
                continue;
            foreach (var series in seriesList.EnumerateArray())
            {
                var columns = series.GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToList();
                // IndexOf gives -1 when the series has no channel column.
                var channelColumn = columns.IndexOf("channel");
                // A channel tag on the series takes precedence over any channel column in its
                // rows.
                string? tag = series.TryGetProperty("tags", out var tags) && tags.TryGetProperty("channel", out var t) ? t.GetString() : null;
                // A series with columns but no values contributes no rows.
                if (!series.TryGetProperty("values", out var values))
                    continue;
                foreach (var row in values.EnumerateArray())
                {
                    var cells = row.EnumerateArray().ToList();
                    // With tags {channel: "a"}, columns [time, value] and row [0, 3.5], this
                    // yields ("a", "3.5").
                    var channel = tag ?? (channelColumn >= 0 ? Text(cells[channelColumn]) : null);
                    yield return (channel, Text(cells[^1]));
                }
            }
        }
    }

    /// <summary>
    /// Strings come back unquoted, JSON null becomes an empty string and any other kind keeps its
    /// raw text, so 42 gives "42" and true gives "true".
    /// </summary>
    private static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Null => string.Empty,
        _ => value.GetRawText()
    };
}

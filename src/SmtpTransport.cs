using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Strings;

namespace App;

/// <summary>
/// Delivers bridge messages as e-mail via SMTP, with optional TLS. Sends are
/// serialized through a semaphore, as MailKit's SmtpClient is not thread-safe.
/// After a failed send, a single background loop reconnects. It waits 1 second
/// before the first attempt and doubles the wait after each failure, up to
/// 30 seconds.
/// </summary>
internal class SmtpTransport : MessageBridge
{
    private readonly string _host;
    private readonly int _port;
    private readonly bool _ssl;
    private readonly bool _disableCertificateValidation;
    private readonly CertificateValidator? _caValidator;
    private readonly string? _username;
    private readonly string? _password;
    private readonly MailboxAddress _from;
    private readonly IReadOnlyList<MailboxAddress> _recipients;
    private readonly SmtpClient _client = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _reconnectLock = new(1, 1);
    private bool _stopping;

    private static readonly TimeSpan ReconnectBackoffInitial = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReconnectBackoffMax = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Creates the transport from <c>[write]</c> config:
    /// <paramref name="host"/> is the SMTP server (required);
    /// <paramref name="port"/> defaults to 587 with SSL, 25 without;
    /// <paramref name="ssl"/> defaults to true;
    /// <paramref name="username"/>/<paramref name="password"/> are optional SMTP credentials;
    /// <paramref name="from"/> is the sender address (required);
    /// <paramref name="to"/> is a comma-separated recipient list (required);
    /// <paramref name="caCertificatePath"/> optionally pins CA certificates (requires SSL);
    /// <paramref name="disableCertificateValidation"/> must be explicitly true to accept self-signed server certificates.
    /// </summary>
    public SmtpTransport(string host, string? port, string? ssl, string? username, string? password, string from, string to, string? caCertificatePath, string? disableCertificateValidation) : base(null)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new FormatException("[write] email: 'host' is required when type is email");

        // Rejecting '/' and ':' keeps a path or an inline port out of the host; the port must come
        // only from 'port'. The URI parse then yields the bare host name used for connecting.
        if (host.Contains('/') || host.Contains(':') ||
            !Uri.TryCreate("smtp://" + host.Trim(), UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Host))
            throw new FormatException("[write] email: invalid 'host'");

        var useSsl = true;
        // A blank value keeps the default of true; TryParse accepts only "true" or "false" in any
        // letter case.
        if (!string.IsNullOrWhiteSpace(ssl) && !bool.TryParse(ssl, out useSsl))
            throw new FormatException("[write] email: invalid 'ssl' (must be true or false)");

        var disableValidation = false;
        if (!string.IsNullOrWhiteSpace(disableCertificateValidation) && !bool.TryParse(disableCertificateValidation, out disableValidation))
            throw new FormatException("[write] email: invalid 'disable-certificate-validation' (must be true or false)");

        if (disableValidation)
            Log2.LogWarning("[write] email: WARNING: certificate validation disabled - accepting self-signed server certificates");

        // The port default follows the resolved SSL flag, so ssl=false with no port gives 25 and
        // ssl=true gives 587.
        var defaultPort = useSsl ? 587 : 25;
        var portValue = defaultPort;
        // An explicit port must be an integer from 1 to 65535; "0", "70000" and "abc" are all
        // rejected.
        if (!string.IsNullOrWhiteSpace(port) && (!int.TryParse(port, out portValue) || portValue < 1 || portValue > 65535))
            throw new FormatException("[write] email: invalid 'port'");

        if (string.IsNullOrWhiteSpace(from) || !MailboxAddress.TryParse(from, out var fromAddress))
            throw new FormatException("[write] email: 'from' is required and must be a valid email address");

        var recipients = ParseRecipients(to);
        if (recipients.Count == 0)
            throw new FormatException("[write] email: 'to' must contain at least one valid recipient address");

        _host = uri.Host;
        _port = portValue;
        _ssl = useSsl;
        _disableCertificateValidation = disableValidation;
        // Runs after the SSL flag is known, because a CA path combined with ssl=false throws here.
        _caValidator = CertificateValidator.LoadFromFile(caCertificatePath, useSsl);
        _username = string.IsNullOrWhiteSpace(username) ? null : username.Trim();
        _password = string.IsNullOrWhiteSpace(password) ? StringTable.GetText103() : password.Trim();
        _from = fromAddress;
        _recipients = recipients;

        // Every TLS handshake on this client, reconnects included, goes through the same
        // validation.
        _client.ServerCertificateValidationCallback = ValidateServerCertificate;
        Log2.LogInformation($"[write] email: SMTP {_host}:{_port}");
    }

    /// <summary>
    /// Connects to the SMTP server and marks the transport as running.
    /// </summary>
    public override async Task StartAsync(CancellationToken ct = default)
    {
        _stopping = false;
        await ConnectAsync(ct);
        SetRunning(true);
    }

    /// <summary>
    /// Stops the transport: ends the reconnect loop and, when connected,
    /// disconnects from the server.
    /// </summary>
    public override async Task StopAsync()
    {
        // Setting _stopping first lets a running reconnect loop leave at its next check instead of
        // reconnecting after the stop.
        _stopping = true; SetRunning(false);
        // The semaphore keeps the disconnect from running during a send or a reconnect attempt.
        await _gate.WaitAsync();
        try
        {
            if (_client.IsConnected)
            {
                await _client.DisconnectAsync(quit: true);
                Log2.LogInformation("[write] email: listener stopped");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends a single business message: builds a MimeMessage from the message
    /// (subject from Channel, plain-text body from Payload) and sends it via
    /// SMTP under the send semaphore so it never runs concurrently with a
    /// reconnect attempt or another send. On failure the transport is marked
    /// as not running, the reconnect loop is started and the error is rethrown.
    /// </summary>
    public override async Task DeliverAsync(BridgeMessage message)
    {
        var mime = new MimeMessage();
        mime.From.Add(_from);
        mime.To.AddRange(_recipients);
        mime.Subject = message.Channel;
        mime.Body = new TextPart("plain") { Text = message.Payload };

        // The same semaphore guards reconnect attempts, so a send never uses the client while it
        // is being disconnected or reconnected.
        await _gate.WaitAsync(); // wait out any in-flight reconnect attempt
        try
        {
            await _client.SendAsync(mime);
        }
        catch
        {
            // IsRunning must be false before the loop starts, or the loop's while condition ends
            // it at once.
            SetRunning(false);
            // Fire-and-forget: the caller gets the original error while reconnection carries on in
            // the background.
            _ = ReconnectLoopAsync(); // start the reconnect loop
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Connects to the SMTP server (with SSL configured, implicit TLS on port
    /// 465 and STARTTLS on any other port; plain otherwise) and authenticates
    /// when a user name is configured.
    /// </summary>
    private async Task ConnectAsync(CancellationToken ct)
    {
        Log2.LogInformation($"[write] email: connecting to {_host} port {_port}");
        // With SSL, port 465 takes implicit TLS and any other port STARTTLS, which fails when the
        // server does not offer it; None never upgrades the connection.
        var security = _ssl
            ? (_port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls)
            : SecureSocketOptions.None;

        await _client.ConnectAsync(_host, _port, security, ct);

        // Authentication is skipped only when no user name is set; the password alone never
        // triggers it.
        if (_username is not null)
            await _client.AuthenticateAsync(_username, _password, ct);

        Log2.LogInformation("[write] email: connected");
    }

    /// <summary>
    /// Background loop that reconnects until the transport is running again or
    /// stopping. Waits before each attempt, doubling the wait after a failure
    /// (up to 30s). Only one loop runs at a time; a second call returns at once.
    /// </summary>
    private async Task ReconnectLoopAsync()
    {
        // A zero timeout makes this a try-lock, so concurrent send failures start just one loop.
        if (!await _reconnectLock.WaitAsync(0))
            return;

        try
        {
            var delay = ReconnectBackoffInitial;

            while (!_stopping && !IsRunning())
            {
                // The delay comes before the first attempt too, so even the first reconnect waits
                // 1s.
                await Task.Delay(delay);
                await _gate.WaitAsync();
                try
                {
                    // A stop during the wait ends the loop here instead of reconnecting.
                    if (_stopping)
                        break;
                    // A half-open connection is dropped without QUIT so ConnectAsync starts from a
                    // clean state.
                    if (_client.IsConnected)
                        await _client.DisconnectAsync(quit: false);

                    await ConnectAsync(CancellationToken.None);
                    SetRunning(true);
                    Log2.LogInformation("[write] email: connection OK");
                }
                catch (Exception ex)
                {
                    Log2.LogWarning($"[write] email: connection test failed: {ex.Message}; retrying in {delay.TotalSeconds:F0}s");
                    // The wait doubles 1, 2, 4, 8, 16 and then stays at 30 seconds. The log shows
                    // the wait that was just used, not the new one.
                    delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, ReconnectBackoffMax.TotalSeconds));
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        finally
        {
            _reconnectLock.Release();
        }
    }

    /// <summary>
    /// Splits a comma-separated recipient list into valid mailbox addresses.
    /// Throws on any malformed address. Returns an empty list when the input
    /// is blank.
    /// </summary>
    private static IReadOnlyList<MailboxAddress> ParseRecipients(string? to)
    {
        if (string.IsNullOrWhiteSpace(to))
            return Array.Empty<MailboxAddress>();

        var list = new List<MailboxAddress>();
        // Blank and whitespace-only entries are dropped, so "a@x, ,b@x," gives two addresses. A
        // list made only of commas gives an empty list, which the constructor rejects.
        foreach (var part in to.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!MailboxAddress.TryParse(part, out var addr))
                throw new FormatException($"[write] email: invalid 'to' recipient address '{part}'");
            list.Add(addr);
        }
        return list;
    }

    /// <summary>
    /// Server certificate validation. Accepts everything when certificate
    /// validation is disabled (TESTING ONLY). Otherwise validates against the
    /// pinned CA certificates when configured, or the OS trust store by default.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // This opt-out takes precedence over a pinned CA as well.
        return CertificateValidator.Validate(_disableCertificateValidation, _caValidator, certificate, chain, sslPolicyErrors);
    }
}

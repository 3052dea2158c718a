// Stand-in for the OPC Foundation OPC UA stack (namespace Opc.Ua), which no registry here serves.
// It holds only the members that the Bridge program calls.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Opc.Ua;

public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }

public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }

[Flags]
public enum DiagnosticsMasks { None = 0 }

public enum BuiltInType
{
    Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7,
    Int64 = 8, UInt64 = 9, Float = 10, Double = 11, String = 12, DateTime = 13
}

public static class Attributes
{
    public const uint DataType = 14;
    public const uint Value = 13;
}

/// <summary>The telemetry context that the stack's classes take; it carries a logger factory.</summary>
public abstract class TelemetryContextBase
{
    protected TelemetryContextBase(ILoggerFactory loggerFactory) => LoggerFactory = loggerFactory;

    public ILoggerFactory LoggerFactory { get; }
}

/// <summary>An OPC UA status code: the top two bits give its severity.</summary>
public readonly struct StatusCode : IEquatable<StatusCode>
{
    public StatusCode(uint code) => Code = code;

    public uint Code { get; }

    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;

    public static bool IsUncertain(StatusCode code) => (code.Code & 0xC0000000) == 0x40000000;

    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

    public static implicit operator StatusCode(uint code) => new(code);

    public static implicit operator uint(StatusCode code) => code.Code;

    public bool Equals(StatusCode other) => Code == other.Code;

    public override bool Equals(object? obj) => obj is StatusCode other && Equals(other);

    public override int GetHashCode() => Code.GetHashCode();

    public override string ToString() => StatusCodes.GetName(Code);
}

/// <summary>The status codes that the stand-in uses, with the specification's numbers.</summary>
public static class StatusCodes
{
    public const uint Good = 0x00000000;
    public const uint Uncertain = 0x40000000;
    public const uint Bad = 0x80000000;
    public const uint BadTimeout = 0x800A0000;
    public const uint BadSecurityChecksFailed = 0x80130000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadIdentityTokenRejected = 0x80210000;
    public const uint BadSessionIdInvalid = 0x80250000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadAttributeIdInvalid = 0x80350000;
    public const uint BadSecurityPolicyRejected = 0x80550000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadConnectionClosed = 0x80AE0000;

    public static string GetName(uint code)
        => typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null)! == code)?.Name
           ?? "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
}

/// <summary>A service call that the server or the stand-in answered with a Bad status code.</summary>
public sealed class ServiceResultException : Exception
{
    public ServiceResultException(uint code, string message) : base(message + " (" + StatusCodes.GetName(code) + ")") => StatusCode = code;

    public StatusCode StatusCode { get; }
}

public class ServiceResult
{
    public ServiceResult(StatusCode code) => StatusCode = code;

    public StatusCode StatusCode { get; }

    public static bool IsBad(ServiceResult? result) => result is null || StatusCode.IsBad(result.StatusCode);

    public override string ToString() => StatusCode.ToString();
}

/// <summary>A node id in the text form "ns=2;s=Name" or "ns=2;i=5".</summary>
public sealed class NodeId : IEquatable<NodeId>
{
    private readonly string _text;

    private NodeId(string text) => _text = text;

    /// <summary>
    /// This stub parses only string (s=) and numeric (i=) identifiers, each with an optional ns=
    /// prefix. The OPC UA library also parses GUID (g=) and opaque (b=) identifiers and nsu=
    /// namespace URIs.
    /// </summary>
    public static NodeId Parse(string text)
    {
        var value = text.Trim();
        ushort ns = 0;
        if (value.StartsWith("ns=", StringComparison.Ordinal))
        {
            var semicolon = value.IndexOf(';');
            if (semicolon < 0 || !ushort.TryParse(value[3..semicolon], NumberStyles.None, CultureInfo.InvariantCulture, out ns))
                throw new FormatException("Invalid node id '" + text + "'");
            value = value[(semicolon + 1)..];
        }
        if (!(value.StartsWith("s=", StringComparison.Ordinal) && value.Length > 2)
            && !(value.StartsWith("i=", StringComparison.Ordinal) && uint.TryParse(value[2..], NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            throw new FormatException("Invalid node id '" + text + "'");
        return new NodeId(ns == 0 ? value : "ns=" + ns + ";" + value);
    }

    public bool Equals(NodeId? other) => other is not null && other._text == _text;

    public override bool Equals(object? obj) => obj is NodeId other && Equals(other);

    public override int GetHashCode() => _text.GetHashCode(StringComparison.Ordinal);

    public override string ToString() => _text;
}

public readonly struct Variant
{
    public Variant(object? value) => Value = value;

    public object? Value { get; }
}

public sealed class DataValue
{
    public DataValue() { }

    public DataValue(Variant value) => Value = value.Value;

    public object? Value { get; set; }

    public StatusCode StatusCode { get; set; }
}

public static class TypeInfo
{
    /// <summary>The built-in type of a data type node: ns=0 numeric ids 1 to 13 are the built-in types.</summary>
    public static BuiltInType GetBuiltInType(NodeId dataTypeId)
    {
        var text = dataTypeId.ToString();
        // Only ids 1 to 13 map here, because this stub's BuiltInType stops at DateTime. The OPC UA
        // library's BuiltInType goes on with Guid, ByteString and later types, so data type nodes
        // of those types give Null here but not there.
        return text.StartsWith("i=", StringComparison.Ordinal) && int.TryParse(text[2..], out var id)
               && Enum.IsDefined(typeof(BuiltInType), id) ? (BuiltInType)id : BuiltInType.Null;
    }

    /// <summary>Converts a value to the built-in type; a value that does not convert throws.</summary>
    public static object? Cast(object? value, BuiltInType type)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        var c = CultureInfo.InvariantCulture;
        return type switch
        {
            BuiltInType.Null => value,
            BuiltInType.Boolean => bool.Parse(text),
            BuiltInType.SByte => sbyte.Parse(text, c),
            BuiltInType.Byte => byte.Parse(text, c),
            BuiltInType.Int16 => short.Parse(text, c),
            BuiltInType.UInt16 => ushort.Parse(text, c),
            BuiltInType.Int32 => int.Parse(text, c),
            BuiltInType.UInt32 => uint.Parse(text, c),
            BuiltInType.Int64 => long.Parse(text, c),
            BuiltInType.UInt64 => ulong.Parse(text, c),
            BuiltInType.Float => float.Parse(text, c),
            BuiltInType.Double => double.Parse(text, c),
            BuiltInType.String => text,
            BuiltInType.DateTime => DateTime.Parse(text, c, DateTimeStyles.RoundtripKind),
            _ => throw new InvalidCastException("Unsupported type " + type)
        };
    }
}

public sealed class EndpointDescription
{
    public string EndpointUrl { get; set; } = string.Empty;

    public MessageSecurityMode SecurityMode { get; set; }

    public string SecurityPolicyUri { get; set; } = string.Empty;

    public byte[]? ServerCertificate { get; set; }
}

public sealed class EndpointDescriptionCollection : List<EndpointDescription> { }

public sealed class EndpointConfiguration
{
    /// <summary>
    /// This stub ignores the application configuration. The OPC UA library takes the endpoint's
    /// transport settings from it.
    /// </summary>
    public static EndpointConfiguration Create(ApplicationConfiguration? applicationConfiguration) => new();
}

public sealed class ConfiguredEndpoint
{
    public ConfiguredEndpoint(object? collection, EndpointDescription description, EndpointConfiguration? configuration)
    {
        Description = description;
    }

    public EndpointDescription Description { get; }
}

public sealed class UserIdentity
{
    public UserIdentity() { }

    public UserIdentity(string userName, byte[] password)
    {
        UserName = userName;
        Password = password;
    }

    public string? UserName { get; }

    public byte[]? Password { get; }
}

/// <summary>
/// What ApplicationConfigurationBuilder makes: the PKI root, the application certificate and the
/// certificate validator.
/// </summary>
public sealed class ApplicationConfiguration
{
    public ApplicationConfiguration(string pkiRoot, string subjectName, bool autoAccept)
    {
        PkiRoot = pkiRoot;
        SubjectName = subjectName;
        CertificateValidator = new CertificateValidator(pkiRoot, autoAccept);
    }

    public string PkiRoot { get; }

    public string SubjectName { get; }

    public CertificateValidator CertificateValidator { get; }

    /// <summary>The application certificate with its private key, once it exists under own/.</summary>
    internal X509Certificate2? LoadApplicationCertificate()
    {
        var file = Path.Combine(PkiRoot, "own", "private", "bridge.pfx");
        return File.Exists(file) ? X509CertificateLoader.LoadPkcs12FromFile(file, null) : null;
    }
}

public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

public sealed class CertificateValidationEventArgs : EventArgs
{
    public CertificateValidationEventArgs(ServiceResult error, X509Certificate2 certificate)
    {
        Error = error;
        Certificate = certificate;
    }

    public ServiceResult Error { get; }

    public X509Certificate2 Certificate { get; }

    public bool Accept { get; set; }
}

/// <summary>
/// Trusts a server certificate that lies in &lt;pki&gt;/trusted/certs; else raises
/// CertificateValidation with BadCertificateUntrusted, and when no handler accepts it, saves it in
/// &lt;pki&gt;/rejected/certs and fails.
/// </summary>
public sealed class CertificateValidator
{
    private readonly string _pkiRoot;
    private readonly bool _autoAccept;

    internal CertificateValidator(string pkiRoot, bool autoAccept)
    {
        _pkiRoot = pkiRoot;
        _autoAccept = autoAccept;
    }

    public event CertificateValidationEventHandler? CertificateValidation;

    internal void Validate(X509Certificate2 certificate)
    {
        var trusted = Path.Combine(_pkiRoot, "trusted", "certs");
        // In this stub a certificate is trusted only if autoAccept is set or its thumbprint
        // matches a file in trusted/certs. The OPC UA library also checks the certificate chain
        // and the validity period.
        if (_autoAccept || (Directory.Exists(trusted) && Directory.GetFiles(trusted).Any(f => Thumbprint(f) == certificate.Thumbprint)))
            return;
        var args = new CertificateValidationEventArgs(new ServiceResult(StatusCodes.BadCertificateUntrusted), certificate);
        CertificateValidation?.Invoke(this, args);
        if (args.Accept)
            return;
        var rejected = Path.Combine(_pkiRoot, "rejected", "certs");
        Directory.CreateDirectory(rejected);
        File.WriteAllBytes(Path.Combine(rejected, certificate.GetNameInfo(X509NameType.SimpleName, false) + " [" + certificate.Thumbprint + "].der"), certificate.RawData);
        throw new ServiceResultException(StatusCodes.BadCertificateUntrusted, "The server certificate " + certificate.Subject + " is not trusted");
    }

    private static string? Thumbprint(string file)
    {
        try
        {
            return X509CertificateLoader.LoadCertificateFromFile(file).Thumbprint;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public sealed class KeepAliveEventArgs : EventArgs
{
    public KeepAliveEventArgs(ServiceResult status) => Status = status;

    public ServiceResult Status { get; }
}

public sealed class ReadValueId
{
    public NodeId? NodeId { get; set; }

    public uint AttributeId { get; set; }
}

public sealed class ReadValueIdCollection : List<ReadValueId> { }

public sealed class WriteValue
{
    public NodeId? NodeId { get; set; }

    public uint AttributeId { get; set; }

    public DataValue? Value { get; set; }
}

public sealed class WriteValueCollection : List<WriteValue> { }

public sealed class ReadResponse
{
    public List<DataValue> Results { get; } = new();
}

public sealed class WriteResponse
{
    public List<StatusCode> Results { get; } = new();
}

public sealed class MonitoredItemNotification
{
    public DataValue Value { get; set; } = new();
}

/// <summary>Asks a server for its endpoints.</summary>
public sealed class DiscoveryClient : IDisposable
{
    private readonly UaConnection _connection;
    private readonly Uri _url;

    private DiscoveryClient(UaConnection connection, Uri url) => (_connection, _url) = (connection, url);

    public static async Task<DiscoveryClient> CreateAsync(ApplicationConfiguration configuration, Uri url,
        EndpointConfiguration endpointConfiguration, DiagnosticsMasks masks, CancellationToken ct)
        => new(await UaConnection.OpenAsync(url, ct), url);

    public async Task<EndpointDescriptionCollection> GetEndpointsAsync(object? profileUris, CancellationToken ct)
    {
        var answer = await _connection.RequestAsync(new JsonObject { ["op"] = "endpoints" }, ct);
        var endpoints = new EndpointDescriptionCollection();
        // In this stub every endpoint gets the URL the client asked for, and profileUris is
        // ignored. The OPC UA library returns the URL that each endpoint description from the
        // server carries.
        foreach (var endpoint in answer["endpoints"]!.AsArray())
            endpoints.Add(new EndpointDescription
            {
                EndpointUrl = _url.ToString(),
                SecurityMode = Enum.Parse<MessageSecurityMode>((string)endpoint!["mode"]!),
                SecurityPolicyUri = (string)endpoint["policy"]!,
                ServerCertificate = endpoint["certificate"] is { } c ? Convert.FromBase64String((string)c!) : null
            });
        return endpoints;
    }

    public void Dispose() => _connection.Dispose();
}

/// <summary>
/// The stand-in's wire: one JSON object a line over TCP. A request carries an id that its answer
/// repeats; a line without an id is a data change pushed by the server.
/// </summary>
internal sealed class UaConnection : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly StreamWriter _writer;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    private int _nextId;
    private volatile bool _closed;

    private UaConnection(TcpClient tcp)
    {
        _tcp = tcp;
        _writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
        _ = ReadLoopAsync(new StreamReader(tcp.GetStream()));
    }

    public event Action<JsonObject>? DataChange;

    public static async Task<UaConnection> OpenAsync(Uri url, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(url.Host, url.Port > 0 ? url.Port : 4840, ct);
        }
        catch (SocketException ex)
        {
            tcp.Dispose();
            throw new ServiceResultException(StatusCodes.BadConnectionClosed, "Cannot connect to " + url + ": " + ex.Message);
        }
        return new UaConnection(tcp);
    }

    /// <summary>Sends a request and returns its answer; a Bad status in the answer throws.</summary>
    public async Task<JsonObject> RequestAsync(JsonObject request, CancellationToken ct, int timeoutMs = 10000)
    {
        if (_closed)
            throw new ServiceResultException(StatusCodes.BadConnectionClosed, "The connection is closed");
        var id = Interlocked.Increment(ref _nextId);
        request["id"] = id;
        var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            lock (_writer)
                _writer.WriteLine(request.ToJsonString());
            var result = await answer.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct);
            var status = (uint?)result["status"] ?? StatusCodes.Good;
            return StatusCode.IsBad(status) ? throw new ServiceResultException(status, (string?)result["error"] ?? (string)request["op"]!) : result;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or TimeoutException)
        {
            throw new ServiceResultException(ex is TimeoutException ? StatusCodes.BadTimeout : StatusCodes.BadConnectionClosed, ex.Message);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task ReadLoopAsync(StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line)!.AsObject();
                if (message["id"] is { } id && _pending.TryGetValue((int)id, out var answer))
                    answer.TrySetResult(message);
                else if (message["id"] is null)
                    DataChange?.Invoke(message);
            }
        }
        catch (Exception)
        {
            // A broken connection ends the loop like a closed one.
        }
        _closed = true;
        foreach (var answer in _pending.Values)
            answer.TrySetException(new IOException("The server closed the connection"));
        Dispose();
    }

    public void Dispose() => _tcp.Dispose();
}

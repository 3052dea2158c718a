// Stand-in for the OPC Foundation OPC UA stack (namespace Opc.Ua), which no registry here serves.
// It holds only the members that the Bridge program calls.
using System.Globalization;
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

    public override string ToString() => StatusCodes.GetName(Code) + " (0x" + Code.ToString("X8", CultureInfo.InvariantCulture) + ")";
}

/// <summary>The status codes that the stand-in uses, with the specification's numbers.</summary>
public static class StatusCodes
{
    public const uint Good = 0x00000000;
    public const uint Uncertain = 0x40000000;
    public const uint Bad = 0x80000000;
    public const uint BadCertificateUntrusted = 0x801A0000;

    public static string GetName(uint code) => code switch
    {
        Good => nameof(Good),
        Uncertain => nameof(Uncertain),
        BadCertificateUntrusted => nameof(BadCertificateUntrusted),
        _ => StatusCode.IsBad(code) ? nameof(Bad) : StatusCode.IsUncertain(code) ? nameof(Uncertain) : nameof(Good)
    };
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

    public static NodeId Parse(string text)
    {
        var parts = text.Trim().Split(';', 2);
        var identifier = parts.Length == 2 && parts[0].StartsWith("ns=", StringComparison.Ordinal)
                         && ushort.TryParse(parts[0][3..], out _) ? parts[1] : parts[0];
        if (!(identifier.StartsWith("s=", StringComparison.Ordinal) && identifier.Length > 2)
            && !(identifier.StartsWith("i=", StringComparison.Ordinal) && uint.TryParse(identifier[2..], out _)))
            throw new FormatException("Invalid node id '" + text + "'");
        return new NodeId(parts.Length == 2 && identifier == parts[1] ? parts[0] + ";" + identifier : identifier);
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

public sealed class ApplicationConfiguration
{
    public CertificateValidator CertificateValidator { get; } = new();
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

public sealed class CertificateValidator
{
    public event CertificateValidationEventHandler? CertificateValidation;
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

public sealed class DiscoveryClient : IDisposable
{
    public static Task<DiscoveryClient> CreateAsync(ApplicationConfiguration configuration, Uri url,
        EndpointConfiguration endpointConfiguration, DiagnosticsMasks masks, CancellationToken ct)
        => throw new NotSupportedException("OPC UA is not available yet in this stand-in");

    public Task<EndpointDescriptionCollection> GetEndpointsAsync(object? profileUris, CancellationToken ct)
        => throw new NotSupportedException("OPC UA is not available yet in this stand-in");

    public void Dispose() { }
}

// Stand-in for the OPC Foundation OPC UA configuration library (namespace Opc.Ua.Configuration),
// which no registry here serves. It holds only the members that the Bridge program calls.
namespace Opc.Ua.Configuration;

public sealed class CertificateIdentifierCollection
{
    public string SubjectName { get; init; } = string.Empty;

    public string StoreType { get; init; } = string.Empty;

    public string StorePath { get; init; } = string.Empty;
}

public sealed class ApplicationConfigurationBuilder
{
    internal ApplicationConfigurationBuilder(ApplicationInstance instance) { }

    public static CertificateIdentifierCollection CreateDefaultApplicationCertificates(string subjectName, string storeType, string storePath)
        => new() { SubjectName = subjectName, StoreType = storeType, StorePath = storePath };

    public ApplicationConfigurationBuilder AsClient() => this;

    public ApplicationConfigurationBuilder AddSecurityConfiguration(CertificateIdentifierCollection certificates, string pkiRoot, string? rejectedRoot) => this;

    public ApplicationConfigurationBuilder SetAutoAcceptUntrustedCertificates(bool autoAccept) => this;

    public Task<ApplicationConfiguration> CreateAsync(CancellationToken ct) => Task.FromResult(new ApplicationConfiguration());
}

public sealed class ApplicationInstance
{
    public ApplicationInstance(TelemetryContextBase telemetry) { }

    public string ApplicationName { get; set; } = string.Empty;

    public ApplicationType ApplicationType { get; set; }

    public ApplicationConfigurationBuilder Build(string applicationUri, string productUri) => new(this);

    public Task<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort lifeTimeInMonths, CancellationToken ct)
        => throw new NotSupportedException("OPC UA is not available yet in this stand-in");
}

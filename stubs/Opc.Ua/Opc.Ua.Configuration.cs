// Stand-in for the OPC Foundation OPC UA configuration library (namespace Opc.Ua.Configuration),
// which no registry here serves. It holds only the members that the Bridge program calls.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua.Configuration;

public sealed class CertificateIdentifierCollection
{
    public string SubjectName { get; init; } = string.Empty;

    public string StoreType { get; init; } = string.Empty;

    public string StorePath { get; init; } = string.Empty;
}

public sealed class ApplicationConfigurationBuilder
{
    private readonly ApplicationInstance _instance;
    private CertificateIdentifierCollection _certificates = new();
    private string _pkiRoot = "pki";
    private bool _autoAccept;

    internal ApplicationConfigurationBuilder(ApplicationInstance instance) => _instance = instance;

    public static CertificateIdentifierCollection CreateDefaultApplicationCertificates(string subjectName, string storeType, string storePath)
        => new() { SubjectName = subjectName, StoreType = storeType, StorePath = storePath };

    public ApplicationConfigurationBuilder AsClient() => this;

    /// <summary>
    /// This stub ignores rejectedRoot and always saves rejected certificates under the PKI root.
    /// The OPC UA library uses that path for its rejected store.
    /// </summary>
    public ApplicationConfigurationBuilder AddSecurityConfiguration(CertificateIdentifierCollection certificates, string pkiRoot, string? rejectedRoot)
    {
        _certificates = certificates;
        _pkiRoot = pkiRoot;
        return this;
    }

    public ApplicationConfigurationBuilder SetAutoAcceptUntrustedCertificates(bool autoAccept)
    {
        _autoAccept = autoAccept;
        return this;
    }

    public Task<ApplicationConfiguration> CreateAsync(CancellationToken ct)
    {
        _instance.ApplicationConfiguration = new ApplicationConfiguration(_pkiRoot, _certificates.SubjectName, _autoAccept);
        return Task.FromResult(_instance.ApplicationConfiguration);
    }
}

public sealed class ApplicationInstance
{
    public ApplicationInstance(TelemetryContextBase telemetry) { }

    public string ApplicationName { get; set; } = string.Empty;

    public ApplicationType ApplicationType { get; set; }

    internal ApplicationConfiguration? ApplicationConfiguration { get; set; }

    /// <summary>
    /// This stub ignores applicationUri and productUri. The OPC UA library puts them into the
    /// configuration.
    /// </summary>
    public ApplicationConfigurationBuilder Build(string applicationUri, string productUri) => new(this);

    /// <summary>
    /// Makes a self-signed application certificate under &lt;pki&gt;/own when there is none and
    /// <paramref name="silent"/> allows it: the certificate in own/certs, with its key in own/private.
    /// </summary>
    public Task<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort lifeTimeInMonths, CancellationToken ct)
    {
        var configuration = ApplicationConfiguration ?? throw new InvalidOperationException("Build the configuration first");
        if (configuration.LoadApplicationCertificate() is not null)
            return Task.FromResult(true);
        if (!silent)
            return Task.FromResult(false);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(configuration.SubjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(lifeTimeInMonths));
        var own = Path.Combine(configuration.PkiRoot, "own");
        Directory.CreateDirectory(Path.Combine(own, "certs"));
        Directory.CreateDirectory(Path.Combine(own, "private"));
        File.WriteAllBytes(Path.Combine(own, "certs", "bridge [" + certificate.Thumbprint + "].der"), certificate.RawData);
        File.WriteAllBytes(Path.Combine(own, "private", "bridge.pfx"), certificate.Export(X509ContentType.Pfx));
        return Task.FromResult(true);
    }
}

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Strings;

namespace App;

/// <summary>
/// Validates a TLS server certificate against a set of CA certificates pinned
/// in a PEM file from <c>[write]</c> config. A present but unloadable
/// <c>ca-certificate</c> fails loudly at construction; with no pinning
/// configured the OS trust store is used.
/// </summary>
internal sealed class CertificateValidator
{
    private readonly X509Certificate2Collection _customRoots;

    public X509Certificate2Collection GetCertificates() => _customRoots;

    private CertificateValidator(X509Certificate2Collection customRoots) => _customRoots = customRoots;

    /// <summary>
    /// Loads pinned CA certificates from a PEM file. Returns null when
    /// <paramref name="caCertificatePath"/> is blank (validate against the OS
    /// trust store instead). A path given while TLS is off is rejected.
    /// </summary>
    public static CertificateValidator? LoadFromFile(string? caCertificatePath, bool ssl)
    {
        var path = caCertificatePath?.Trim() ?? string.Empty;
        if (path.Length == 0) return null;

        // Pinning is meaningless without TLS, so this combination is a config error rather than
        // being silently ignored.
        if (!ssl) throw new FormatException("[write] tls 'ca-certificate' " + path + StringTable.GetText121());

        // A relative path resolves against the application base directory, not the working
        // directory.
        var full = Path.IsPathRooted(path) ? path : Path.GetFullPath(path, AppContext.BaseDirectory);
        if (!File.Exists(full)) throw new FileNotFoundException($"[write] tls 'ca-certificate' {full} not found", full);

        var roots = new X509Certificate2Collection();
        try { roots.ImportFromPemFile(full); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException)
        { throw new FormatException($"[write] tls 'ca-certificate' {full} is not a valid PEM certificate file", ex); }
        // A file that parses but contains no certificates would leave the custom trust store
        // empty, which would fail every chain, so it is rejected here.
        if (roots.Count == 0) throw new FormatException($"[write] tls 'ca-certificate' {full} contains no certificates");

        return new CertificateValidator(roots);
    }

    /// <summary>
    /// Custom-root chain validation for a pinned CA: builds the chain from the pinned
    /// roots without revocation checks, name-checks the leaf. Logs the reason on rejection.
    /// </summary>
    public bool ValidateChain(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        if (certificate is null) { Log2.LogError("[write] tls: TLS server certificate is null"); return false; }

        using var policyChain = new X509Chain();
        // Custom root trust means only the pinned roots can anchor the chain; OS roots are
        // ignored.
        policyChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        policyChain.ChainPolicy.CustomTrustStore.AddRange(_customRoots);

        // Intermediates the server sent are offered to the build, but the leaf is skipped so it
        // never takes part as an extra candidate.
        if (chain is not null)
            foreach (var element in chain.ChainElements)
                if (!element.Certificate.RawData.AsSpan().SequenceEqual(certificate.GetRawCertData()))
                    policyChain.ChainPolicy.ExtraStore.Add(element.Certificate);

        // Revocation is not checked, so a pinned chain does not depend on reaching the CRL or OCSP
        // endpoints.
        policyChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        var chainValid = policyChain.Build(new X509Certificate2(certificate));
        if (!chainValid) Log2.LogError("[write] tls: TLS server certificate chain validation failed");

        // The platform's name check is reused; the chain errors it reported are ignored because
        // the chain is rebuilt above.
        var nameMatch = (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
        if (!nameMatch) Log2.LogError("[write] tls: TLS server certificate name mismatch");

        return chainValid && nameMatch;
    }

    /// <summary>
    /// The server certificate check of every TLS device: accepts everything when validation is
    /// disabled, else checks against the pinned CA certificates when configured, or the OS trust
    /// store by default.
    /// </summary>
    public static bool Validate(bool disableValidation, CertificateValidator? pinned, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        => disableValidation || (pinned is null
            ? ValidatePolicyErrors(certificate, chain, sslPolicyErrors)
            : pinned.ValidateChain(certificate, chain, sslPolicyErrors));

    /// <summary>
    /// Default OS-trust-store validation (no pinned CA): allows the connection
    /// when the platform reported no policy errors. Logs the reason when it rejects.
    /// </summary>
    public static bool ValidatePolicyErrors(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // No platform errors means accept, even before the null certificate check.
        if (sslPolicyErrors == SslPolicyErrors.None) return true;

        if (certificate is null) { Log2.LogError("[write] tls: TLS server certificate is null"); return false; }

        var chainInvalid = (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0;
        if (chainInvalid) Log2.LogError("[write] tls: TLS server certificate chain not valid (not signed by trusted CA)");

        var nameMismatch = (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0;
        if (nameMismatch) Log2.LogError("[write] tls: TLS server certificate hostname mismatch");

        // Covers the remaining case, a missing remote certificate, so that every rejection is
        // logged.
        if (!chainInvalid && !nameMismatch)
            Log2.LogError($"[write] tls: TLS server certificate rejected ({sslPolicyErrors})");

        return false;
    }
}

/*
 * Drives the email target against an SMTP server on the port from BRIDGE_TEST_SMTPS_PORT and reads
 * the delivered mail back from MailDir/new. It also checks CertificateValidator's chain and policy
 * rules, and SmtpTransport's recipient parsing, by calling them directly.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace App.Tests;

public class EmailTests
{
    private static readonly string MailDir = Environment.GetEnvironmentVariable("BRIDGE_TEST_MAILDIR") ?? "/tmp/bridge-mail";

    private static string Target(int port, string extra)
        => $"[read]\ntype = \"mqtt\"\n[write]\ntype = \"email\"\nhost = \"127.0.0.1\"\nport = \"{port}\"\nfrom = \"bridge@example.com\"\n{extra}\n";

    [Fact]
    public async Task EachValueIsOneMailOverStartTlsWithTheServerCertificateChecked()
    {
        var port = TestSupport.Port("BRIDGE_TEST_SMTPS_PORT", 18026);
        var ca = Environment.GetEnvironmentVariable("BRIDGE_TEST_SMTP_CA") ?? "/tmp/bridge-smtp-ca.crt";
        // A fresh eight-character channel becomes the subject, so Single finds this run's mail and
        // not an older one left in the directory.
        var channel = "mail/" + Guid.NewGuid().ToString("N")[..8];
        // The to list has an empty entry and a trailing comma; both are dropped, which leaves the
        // two recipients checked below.
        var pinned = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(Target(port, $"to = \"a@example.com, ,b@example.com,\"\nca-certificate = \"{ca}\"")));
        await pinned.StartAsync(CancellationToken.None);
        var source = new RecordingBridge();
        await source.ConnectAsync(pinned, 1000, ToggleState.Off);
        source.Send(channel, "21.5");
        await source.DisconnectAsync();
        await pinned.StopAsync();
        var mail = Directory.GetFiles(Path.Combine(MailDir, "new")).Select(File.ReadAllText).Single(m => m.Contains("Subject: " + channel));
        Assert.Contains("X-RcptTo: a@example.com, b@example.com", mail);
        // The headers end with a blank line, so once line endings are normalized the body must be
        // exactly the payload 21.5.
        Assert.EndsWith("\n\n21.5", mail.ReplaceLineEndings("\n").TrimEnd());
        TestSupport.ClearLogs();
        var unknown = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(Target(port, "to = \"a@example.com\"")));
        // Without ca-certificate the server's chain is refused, and StartAsync already throws and
        // logs the reason, so the TLS handshake happens on start.
        await Assert.ThrowsAnyAsync<Exception>(() => unknown.StartAsync(CancellationToken.None));
        Assert.Contains("[write] tls: TLS server certificate chain not valid (not signed by trusted CA)", TestSupport.Logs());

        var disabled = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(Target(port, "to = \"a@example.com\"\ndisable-certificate-validation = \"true\"")));
        await disabled.StartAsync(CancellationToken.None);
        await disabled.StopAsync();
        Assert.Contains("[write] email: WARNING: certificate validation disabled - accepting self-signed server certificates", TestSupport.Logs());
    }

    [Fact]
    public void APinnedChainMustLeadToThePinnedCa()
    {
        // A CA certificate (basic constraints with the CA flag set) signs a short-lived localhost
        // leaf; only the CA is written to the PEM file that gets pinned.
        var request = new CertificateRequest("CN=Pinned", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var leaf = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), [1, 2, 3]);
        var dir = TestSupport.TempDir();
        File.WriteAllText($"{dir}/ca.pem", ca.ExportCertificatePem());

        // With the pinned CA, a chain error alone is accepted because the leaf leads to that CA,
        // but a name mismatch is still refused; passing false to LoadFromFile makes it throw
        // FormatException instead.
        Assert.True(CertificateValidator.LoadFromFile($"{dir}/ca.pem", true)!.ValidateChain(leaf, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(CertificateValidator.LoadFromFile($"{dir}/ca.pem", true)!.ValidateChain(leaf, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.Throws<FormatException>(() => CertificateValidator.LoadFromFile($"{dir}/ca.pem", false));

        // Without a pin, SslPolicyErrors.None is accepted, while RemoteCertificateNotAvailable is
        // refused with a log line that names the flag.
        Assert.True(CertificateValidator.ValidatePolicyErrors(null, null, SslPolicyErrors.None));
        TestSupport.ClearLogs();
        Assert.False(CertificateValidator.ValidatePolicyErrors(leaf, null, SslPolicyErrors.RemoteCertificateNotAvailable));
        Assert.Contains("[write] tls: TLS server certificate rejected (RemoteCertificateNotAvailable)", TestSupport.Logs());
    }

    /// <summary>
    /// SmtpTransport checks each entry of its to list when it is constructed; one bad address fails
    /// the whole transport, and the message names that entry.
    /// </summary>
    [Fact]
    public void ABadRecipientIsAConfigError()
        => Assert.Equal("[write] email: invalid 'to' recipient address 'not an address'",
            Assert.Throws<FormatException>(() => new SmtpTransport("smtp.example.com", "", "", "", "", "b@example.com", "a@example.com, not an address", "", "")).Message);
}

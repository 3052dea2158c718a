using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace App.Tests;

public class EmailJobTests
{
    private static readonly string MailDir = Environment.GetEnvironmentVariable("BRIDGE_TEST_MAILDIR") ?? "/tmp/bridge-mail";

    private static string Target(int port, string extra)
        => $"[read]\ntype = \"mqtt\"\n[write]\ntype = \"email\"\nhost = \"127.0.0.1\"\nport = \"{port}\"\nfrom = \"bridge@example.com\"\n{extra}\n";

    private static int Port(string variable, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(variable), out var port) ? port : fallback;

    [Fact]
    public async Task EachValueIsOneMailToEveryRecipient()
    {
        var channel = "mail/" + Guid.NewGuid().ToString("N")[..8];
        var target = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(
            Target(Port("BRIDGE_TEST_SMTP_PORT", 18025), "ssl = \"false\"\nto = \"a@example.com, ,b@example.com,\"")));
        await target.StartAsync(CancellationToken.None);
        var source = new RecordingBridge();
        await source.ConnectAsync2(target, 1000, ToggleState.Off);
        source.Send(channel, "21.5");
        await source.DisconnectAsync2();
        await target.StartAsync();
        var mail = Directory.GetFiles(Path.Combine(MailDir, "new")).Select(File.ReadAllText).Single(m => m.Contains("Subject: " + channel));
        Assert.Contains("X-RcptTo: a@example.com, b@example.com", mail);
        Assert.EndsWith("\n\n21.5", mail.ReplaceLineEndings("\n").TrimEnd());
    }

    [Fact]
    public async Task StartTlsChecksTheServerCertificate()
    {
        var port = Port("BRIDGE_TEST_SMTPS_PORT", 18026);
        var ca = Environment.GetEnvironmentVariable("BRIDGE_TEST_SMTP_CA") ?? "/tmp/bridge-smtp-ca.crt";
        var pinned = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(Target(port, $"to = \"a@example.com\"\nca-certificate = \"{ca}\"")));
        await pinned.StartAsync(CancellationToken.None);
        await pinned.StartAsync();

        TestSupport.ClearLogs();
        var unknown = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(Target(port, "to = \"a@example.com\"")));
        await Assert.ThrowsAnyAsync<Exception>(() => unknown.StartAsync(CancellationToken.None));
        Assert.Contains("[write] tls: TLS server certificate chain not valid (not signed by trusted CA)", TestSupport.Logs());

        var disabled = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(Target(port, "to = \"a@example.com\"\ndisable-certificate-validation = \"true\"")));
        await disabled.StartAsync(CancellationToken.None);
        await disabled.StartAsync();
        Assert.Contains("[write] email: WARNING: certificate validation disabled - accepting self-signed server certificates", TestSupport.Logs());
    }

    [Fact]
    public void APinnedChainMustLeadToThePinnedCa()
    {
        static X509Certificate2 Ca(string name)
        {
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }
        var (ca, other) = (Ca("Pinned"), Ca("Other"));
        var leaf = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), [1, 2, 3]);
        var dir = TestSupport.TempDir();
        File.WriteAllText($"{dir}/ca.pem", ca.ExportCertificatePem());
        File.WriteAllText($"{dir}/other.pem", other.ExportCertificatePem());
        File.WriteAllText($"{dir}/bad.pem", "-----BEGIN CERTIFICATE-----\nnot base64\n-----END CERTIFICATE-----\n");

        Assert.True(CertificateValidator.LoadFromFile($"{dir}/ca.pem", true)!.ValidateChain(leaf, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(CertificateValidator.LoadFromFile($"{dir}/ca.pem", true)!.ValidateChain(leaf, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.False(CertificateValidator.LoadFromFile($"{dir}/other.pem", true)!.ValidateChain(leaf, null, SslPolicyErrors.None));
        Assert.Null(CertificateValidator.LoadFromFile(" ", false));
        Assert.Throws<FormatException>(() => CertificateValidator.LoadFromFile($"{dir}/ca.pem", false));
        Assert.Throws<FormatException>(() => CertificateValidator.LoadFromFile($"{dir}/bad.pem", true));

        Assert.True(CertificateValidator.ValidatePolicyErrors(null, null, SslPolicyErrors.None));
        TestSupport.ClearLogs();
        Assert.False(CertificateValidator.ValidatePolicyErrors(leaf, null, SslPolicyErrors.RemoteCertificateNotAvailable));
        Assert.Contains("[write] tls: TLS server certificate rejected (RemoteCertificateNotAvailable)", TestSupport.Logs());
    }

    [Theory]
    [InlineData("smtp.example.com:25", "a@example.com", "[write] email: invalid 'host'")]
    [InlineData("smtp.example.com", ", ,", "[write] email: 'to' must contain at least one valid recipient address")]
    [InlineData("smtp.example.com", "a@example.com, not an address", "[write] email: invalid 'to' recipient address 'not an address'")]
    public void BadSettingsAreConfigErrors(string host, string to, string message)
        => Assert.Equal(message, Assert.Throws<FormatException>(() => new SmtpTransport(host, "", "", "", "", "b@example.com", to, "", "")).Message);
}

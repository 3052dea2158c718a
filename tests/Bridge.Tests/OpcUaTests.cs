using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace App.Tests;

public class OpcUaTests
{
    /// <summary>The stand-in server of stubs/OpcUaServer on a free loopback port; its output is kept.</summary>
    private sealed class Server : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Lines printed by the server, added from the output event and read by Printed under the
        /// same lock.
        /// </summary>
        public readonly List<string> Output = new();

        public Server(string dir, int port, params string[] nodes)
        {
            // Prepend adds to the front, so the calls run in reverse: the result is the dll path,
            // --port, the port, then --node and one spec per node.
            var args = nodes.SelectMany(n => new[] { "--node", n }).Prepend(port.ToString()).Prepend("--port").Prepend(AppContext.BaseDirectory + "OpcUaServer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", args) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true })!;
            _process.OutputDataReceived += (_, e) => { lock (Output) Output.Add(e.Data ?? ""); };
            _process.BeginOutputReadLine();
            // The constructor blocks until the server reports that it listens, so a test can
            // connect right after creating it.
            TestSupport.WaitUntil(() => Printed("OPC UA stand-in server on")).Wait();
        }

        public bool Printed(string text)
        {
            lock (Output)
                return Output.Any(l => l.Contains(text, StringComparison.Ordinal));
        }

        /// <summary>
        /// Sets a node value through standard input, as in ns=2;s=Temperature=23|uncertain.
        /// </summary>
        public void Type(string line) => _process.StandardInput.WriteLine(line);

        public void Dispose()
        {
            // Killing the process drops the server at once, which the restart test uses to make
            // the client lose its connection.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// Binding to port 0 makes the system choose a free loopback port, which is read back before
    /// the socket is closed.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task TypedValuesOfAcceptedQualityReachTheCsvAcrossAServerRestart()
    {
        var (dir, port) = (TestSupport.TempDir(), FreePort());
        // Each spec is a node ID, then = and the data type, then : and the initial value.
        string[] nodes = ["ns=2;s=Temperature=Double:21.5", "ns=2;s=Count=Int32:1"];
        var server = new Server(dir, port, nodes);
        var worker = await TestSupport.StartWorkerAsync($"[read]\ntype = \"opcua\"\nurl = \"opc.tcp://127.0.0.1:{port}\"\nsecurity-mode = \"none\"\n"
            + $"security-policy = \"none\"\npki-path = \"{dir}/pki\"\nnodes = [\"ns=2;s=Temperature\", \"ns=2;s=Count\"]\nquality = \"good\"\n"
            + $"keep-alive = \"1\"\nsampling-interval = \"250\"\n[write]\ntype = \"file\"\npath = \"{dir}/out.csv\"\n");
        // The queue size of 8 is logged together with the size the server revised it to.
        Assert.Contains("[opcua] monitoring ns=2;s=Temperature (queue size 8, revised 8)", TestSupport.Logs());
        // Under quality good the uncertain 23 is skipped and logged, so after the initial 21.5 and
        // 1 the third row is 22.5.
        server.Type("ns=2;s=Temperature=23|uncertain");
        server.Type("ns=2;s=Temperature=22.5");
        await TestSupport.WaitUntil(() => File.ReadAllLines($"{dir}/out.csv").Length >= 3);
        // The killed server makes the client log a connection problem; the new server on the same
        // port starts from the initial values, which arrive again after the reconnect and before
        // Count=2.
        server.Dispose();
        await TestSupport.WaitUntil(() => TestSupport.Logged("[opcua] connection to"));
        server = new Server(dir, port, nodes);
        await TestSupport.WaitUntil(() => TestSupport.Logged("[opcua] reconnected"));
        server.Type("ns=2;s=Count=2");
        await TestSupport.WaitUntil(() => File.ReadAllLines($"{dir}/out.csv").Length >= 6);
        await worker.StopAsync(CancellationToken.None);
        server.Dispose();
        // Each CSV row is channel, timestamp and payload; [7..] drops the ns=2;s= part of the
        // channel.
        Assert.Equal(["Temperature,21.5", "Count,1", "Temperature,22.5", "Temperature,21.5", "Count,1", "Count,2"],
            File.ReadAllLines($"{dir}/out.csv").Select(l => l.Split(',')[0][7..] + "," + l.Split(',')[2]));
        Assert.Contains("[opcua] skipped a value of ns=2;s=Temperature with quality Uncertain.", TestSupport.Logs());
    }

    [Fact]
    public async Task PayloadsAreWrittenAsTheNodeTypeOnceTheServerCertificateIsTrusted()
    {
        var (dir, port) = (TestSupport.TempDir(), FreePort());
        var server = new Server(dir, port, "ns=2;s=Count=Int32:1");
        var config = TestSupport.LoadConfig($"[read]\ntype = \"mqtt\"\n[write]\ntype = \"opcua\"\nurl = \"opc.tcp://127.0.0.1:{port}\"\npki-path = \"{dir}/pki\"\nkeep-alive = \"1\"\n");
        TestSupport.ClearLogs();
        await Assert.ThrowsAnyAsync<Exception>(() => DeviceFactory.CreateSecondaryDevice(config).StartAsync(CancellationToken.None));
        Assert.Contains($"[opcua] the server certificate CN=OpcUaServer is not trusted. It was saved in {dir}/pki/rejected/certs. Move it to {dir}/pki/trusted/certs to trust it.", TestSupport.Logs());
        // Renaming rejected to trusted puts the saved certificate in trusted/certs, so a new
        // device built from the same config starts.
        Directory.Move($"{dir}/pki/rejected", $"{dir}/pki/trusted");

        var target = DeviceFactory.CreateSecondaryDevice(config);
        await target.StartAsync(CancellationToken.None);
        var source = new RecordingBridge();
        await source.ConnectAsync(target, 1000, ToggleState.Off);
        // 5 is converted to Int32 and written; abc cannot be converted, and the data type of Nope
        // cannot be read; both failures are only logged as failed deliveries.
        foreach (var (node, value) in new[] { ("Count", "5"), ("Count", "abc"), ("Nope", "1") })
            source.Send("ns=2;s=" + node, value);
        await source.DisconnectAsync();
        Assert.True(server.Printed("write ns=2;s=Count = 5: Good"));
        Assert.Contains("Delivery of ns=2;s=Count failed: [opcua] cannot convert 'abc' to Int32 for ns=2;s=Count: The input string 'abc' was not in a correct format.", TestSupport.Logs());
        Assert.Contains("Delivery of ns=2;s=Nope failed: [opcua] cannot read the data type of 'ns=2;s=Nope'", TestSupport.Logs());

        // The node's type is read once, so a server that comes back with another type answers Bad.
        server.Dispose();
        // The new server declares Count as Boolean, so the Int32 write fails, and DeliverAsync
        // throws it as InvalidOperationException naming the status.
        server = new Server(dir, port, "ns=2;s=Count=Boolean:true");
        await TestSupport.WaitUntil(() => TestSupport.Logged("[opcua] reconnected"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => target.DeliverAsync(new BridgeMessage("ns=2;s=Count", "6", "t")));
        Assert.Equal("[opcua] write to ns=2;s=Count failed: BadTypeMismatch", error.Message);
        await target.StopAsync();
        server.Dispose();
    }

    [Fact]
    public async Task TheSecuritySettingsChooseTheEndpoint()
    {
        var (dir, port) = (TestSupport.TempDir(), FreePort());
        using var server = new Server(dir, port, "ns=2;s=X=String:a");
        var url = $"opc.tcp://127.0.0.1:{port}";
        TestSupport.ClearLogs();
        // The seventh argument, true, disables certificate validation, so the untrusted
        // certificate is accepted and logged instead of failing the start.
        var accepting = new OpcUaClientBridge(url, "", "", "", null, null, "true", $"{dir}/pki", null, null, null, null, null);
        await accepting.StartAsync(CancellationToken.None);
        await accepting.StopAsync();
        Assert.Contains("[opcua] accepting the untrusted server certificate CN=OpcUaServer because certificate validation is disabled", TestSupport.Logs());
        var signOnly = new OpcUaClientBridge(url, "", "sign", "", null, null, null, $"{dir}/pki", null, null, null, null, null);
        Assert.Equal($"[opcua] no endpoint at {url}/ with security mode 'Sign' and policy 'http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256'",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => signOnly.StartAsync(CancellationToken.None))).Message);
    }

    /// <summary>
    /// Each row passes url, security mode, policy, session timeout and quality; policy none with
    /// mode sign is refused, and so is a zero timeout.
    /// </summary>
    [Theory]
    [InlineData("", "", "", "", "", "[opcua] 'url' is required")]
    [InlineData("http://h", "", "", "", "", "[opcua] 'url' must be an opc.tcp:// address")]
    [InlineData("opc.tcp://h", "bogus", "", "", "", "[opcua] 'security-mode' must be none, sign or signandencrypt")]
    [InlineData("opc.tcp://h", "", "bogus", "", "", "[opcua] 'security-policy' must be none, basic256sha256, aes128_sha256_rsaoaep or aes256_sha256_rsapss")]
    [InlineData("opc.tcp://h", "sign", "none", "", "", "[opcua] 'security-policy' none needs 'security-mode' none")]
    [InlineData("opc.tcp://h", "", "", "0", "", "[opcua] 'session-timeout' must be a positive whole number of seconds")]
    [InlineData("opc.tcp://h", "", "", "", "best", "[opcua] 'quality' must be all, good or good-or-uncertain")]
    public void BadSettingsAreConfigErrors(string url, string mode, string policy, string timeout, string quality, string message)
        => Assert.Equal(message, Assert.Throws<FormatException>(() => new OpcUaClientBridge(url, "", mode, policy, null, null, null, null, timeout, null, null, null, quality)).Message);
}

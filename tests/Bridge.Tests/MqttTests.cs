/*
 * End-to-end tests that start a BridgeWorker from TOML text with an MQTT [read] section, publish
 * to the broker on TestSupport.MqttPort, and check the CSV file or the MQTT output. Each test uses
 * a random topic prefix, which keeps its topics apart from those of other tests on the shared
 * broker. The tests cover changes-only filtering and CSV quoting, a JavaScript transformer with
 * retained output under another prefix, a start that fails on a script without transform, and the
 * forwarded-message limit when no licence file is found.
 */
using MQTTnet;
using Xunit;

namespace App.Tests;

public class MqttTests
{
    /// <summary>
    /// Only topics under the prefix plus sensors/# are read, and the CSV shows channels such as
    /// sensors/t1 without the prefix; extra is appended as raw keys of [read].
    /// </summary>
    private static string Source(string prefix, string extra = "")
        => $"[read]\ntype = \"mqtt\"\nhost = \"127.0.0.1\"\nport = \"{TestSupport.MqttPort}\"\ntopic-prefix = \"{prefix}\"\ntopics = [\"sensors/#\"]\n{extra}\n";

    [Fact]
    public async Task MqttValuesArriveInTheCsv()
    {
        var dir = TestSupport.TempDir();
        var prefix = "t" + Guid.NewGuid().ToString("N")[..8] + "/";
        var worker = await TestSupport.StartWorkerAsync(Source(prefix, "changes-only = \"on\"")
            + $"[write]\ntype = \"file\"\npath = \"{dir}/out.csv\"\nwrite-header = \"true\"\n");
        using var client = await TestSupport.ConnectMqttAsync();
        // With changes-only on, the second 21.5 on t1 is dropped, the first 21.5 on t2 is kept
        // because its channel differs, and other/x lies outside sensors/#, leaving a header and
        // three rows.
        foreach (var (topic, payload) in new[] { ("sensors/t1", "21.5"), ("sensors/t1", "21.5"), ("sensors/t2", "21.5"), ("sensors/t2", "on, off"), ("other/x", "no") })
            await client.PublishAsync(prefix + topic, payload);
        // Four lines means the header and all three rows are written before the worker is stopped.
        await TestSupport.WaitUntil(() => File.ReadAllLines($"{dir}/out.csv").Length >= 4);
        await worker.StopAsync(CancellationToken.None);
        var lines = File.ReadAllLines($"{dir}/out.csv");
        Assert.Equal("Channel,Timestamp,Payload", lines[0]);
        Assert.Equal(["sensors/t1", "sensors/t2", "sensors/t2"], lines.Skip(1).Select(l => l.Split(',')[0]));
        Assert.EndsWith(",21.5", lines[2]);
        // A payload containing a comma is written in double quotes.
        Assert.EndsWith(",\"on, off\"", lines[3]);
    }

    [Fact]
    public async Task MqttValuesAreWrittenUnderAnotherPrefixWithRetainAfterTheTransformer()
    {
        var dir = TestSupport.TempDir();
        File.WriteAllText($"{dir}/transformer.js", "function transform(current, last) { return current.Payload !== 'skip'; }");
        var id = Guid.NewGuid().ToString("N")[..8];
        var worker = await TestSupport.StartWorkerAsync(Source($"in{id}/", $"input-path = \"{dir}/transformer.js\"")
            + $"[write]\ntype = \"mqtt\"\nhost = \"127.0.0.1\"\nport = \"{TestSupport.MqttPort}\"\ntopic-prefix = \"out{id}/\"\nretain = \"true\"\nqos = \"0\"\n");
        using var client = await TestSupport.ConnectMqttAsync();
        // The transformer returns false for skip, so only 7 is written, under out{id}/ instead of
        // in{id}/.
        await client.PublishAsync($"in{id}/sensors/p", "skip");
        await client.PublishAsync($"in{id}/sensors/p", "7");
        // The client has no output to wait for here, so a fixed delay gives the worker time to
        // forward before it is stopped.
        await Task.Delay(500);
        await worker.StopAsync(CancellationToken.None);

        // A subscriber that comes later still gets the value, since it was retained.
        var received = new List<string>();
        client.ApplicationMessageReceivedAsync += e =>
        {
            lock (received) received.Add(e.ApplicationMessage.Topic + "=" + e.ApplicationMessage.ConvertPayloadToString());
            return Task.CompletedTask;
        };
        await client.SubscribeAsync($"out{id}/#");
        await TestSupport.WaitUntil(() => received.Count > 0);
        Assert.Equal([$"out{id}/sensors/p=7"], received);
    }

    [Fact]
    public async Task AScriptWithoutTransformStopsTheStart()
    {
        var dir = TestSupport.TempDir();
        File.WriteAllText($"{dir}/transformer.js", "var x = 1;");
        var worker = await TestSupport.StartWorkerAsync(Source("x/", $"input-path = \"{dir}/transformer.js\"")
            + $"[write]\ntype = \"file\"\npath = \"{dir}/out.csv\"\n");
        // The script defines no transform function, so the worker's execution task faults with
        // FormatException and the reason is logged.
        await Assert.ThrowsAsync<FormatException>(() => worker.ExecuteTask!);
        Assert.Contains("transformer.js must define a global transform function", TestSupport.Logs());
    }

    [Fact]
    public async Task UnlicensedTheBridgeForwardsTenThousandMessagesThenClosesBothDevices()
    {
        var dir = TestSupport.TempDir();
        var prefix = "l" + Guid.NewGuid().ToString("N")[..8] + "/";
        var worker = await TestSupport.StartWorkerAsync(Source(prefix) + $"[write]\ntype = \"file\"\npath = \"{dir}/out.csv\"\n");
        Assert.True(TestSupport.Logged("No valid licence: no license.lic was found."));
        using var client = await TestSupport.ConnectMqttAsync();
        // 10005 messages are published, but without a licence only 10000 are forwarded; after that
        // the CSV logger and the MQTT connection both close, which the wait checks for up to 60
        // seconds.
        for (var i = 0; i < 10005; i++)
            await client.PublishAsync(prefix + "sensors/n", i.ToString());
        await TestSupport.WaitUntil(() => TestSupport.Logged("CSV logger stopped.") && TestSupport.Logged("[mqtt] disconnected"), 60000);
        await worker.StopAsync(CancellationToken.None);
        var lines = File.ReadAllLines($"{dir}/out.csv");
        Assert.Equal(10000, lines.Length);
        // The last row holds 9999, the 10000th value counting from 0, and the limit message is
        // logged exactly once.
        Assert.EndsWith(",9999", lines[^1]);
        Assert.Single(TestSupport.Logs(), l => l.StartsWith("The limit of forwarded messages is reached", StringComparison.Ordinal));
    }
}

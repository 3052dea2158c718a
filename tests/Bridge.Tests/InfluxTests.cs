/*
 * Runs the influxdb target and source against InfluxDB on TestSupport.InfluxPort through its HTTP
 * /query and /write endpoints. It also checks InfluxDBReference's line formatting and row reading
 * by calling them directly.
 */
using System.Text.Json;
using Xunit;

namespace App.Tests;

public class InfluxTests
{
    /// <summary>
    /// Posts one InfluxQL statement against the bridge_test database and returns the JSON answer
    /// unparsed.
    /// </summary>
    private static async Task<string> InfluxAsync(string query)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync($"http://127.0.0.1:{TestSupport.InfluxPort}/query?db=bridge_test&q={Uri.EscapeDataString(query)}", null);
        return await response.Content.ReadAsStringAsync();
    }

    private static string Server(string extra)
        => $"host = \"127.0.0.1\"\nport = \"{TestSupport.InfluxPort}\"\ndatabase = \"bridge_test\"\n{extra}\n";

    [Fact]
    public async Task EachValueIsAPointAtTheMessageTime()
    {
        // Both tests create the database themselves, so either one can run first.
        await InfluxAsync("CREATE DATABASE bridge_test");
        var target = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig($"[read]\ntype = \"mqtt\"\n[write]\ntype = \"influxdb\"\n{Server("measurement = \"w\"")}"));
        await target.StartAsync(CancellationToken.None);
        // The two timestamps differ by 100 ns. InfluxDB replaces a point that has the same series
        // and time, so getting both rows back shows the message time is kept at that precision.
        await target.DeliverAsync(new BridgeMessage("s a,1", "say \"hi\"", "2026-01-02T03:04:05.6781Z"));
        await target.DeliverAsync(new BridgeMessage("s a,1", "2", "2026-01-02T03:04:05.6782Z"));
        await target.StopAsync();
        Assert.Contains("[\"2026-01-02T03:04:05.6781Z\",\"s a,1\",\"say \\\"hi\\\"\"],[\"2026-01-02T03:04:05.6782Z\",\"s a,1\",\"2\"]", await InfluxAsync("SELECT channel, payload FROM w"));
    }

    [Fact]
    public async Task ListedChannelsOfTheQueryArePublishedAndARejectedQueryIsLogged()
    {
        await InfluxAsync("CREATE DATABASE bridge_test");
        // Seeds three series of measurement r, one per channel tag, each with a string payload
        // field.
        using (var http = new HttpClient())
            await http.PostAsync($"http://127.0.0.1:{TestSupport.InfluxPort}/write?db=bridge_test",
                new StringContent("r,channel=a payload=\"1\"\nr,channel=b payload=\"2\"\nr,channel=c payload=\"3\""));
        var toml = $"[read]\ntype = \"influxdb\"\n{Server("query = \"SELECT last(payload) FROM r GROUP BY channel\"\nchannels = [\"a\", \"c\"]")}[write]\ntype = \"file\"\n";
        var source = DeviceFactory.CreatePrimaryDevice(TestSupport.LoadConfig(toml));
        await source.StartAsync(CancellationToken.None);
        var target = new RecordingBridge();
        await source.ConnectAsync(target, 100, ToggleState.Off);
        await TestSupport.WaitUntil(() => target.Delivered.Count >= 2);
        await source.DisconnectAsync();
        await source.StopAsync();
        // Only a and c are listed, so b's row is never published; Take(2) ignores any later
        // deliveries.
        Assert.Equal(["a1", "c3"], target.Delivered.Take(2).Select(m => m.Channel + m.Payload));

        // "SELEC" makes the server reject the query; waiting for two failure lines shows that
        // polling goes on after a failed query.
        var broken = DeviceFactory.CreatePrimaryDevice(TestSupport.LoadConfig(toml.Replace("SELECT last", "SELEC last")));
        await broken.StartAsync(CancellationToken.None);
        TestSupport.ClearLogs();
        await broken.ConnectAsync(target, 100, ToggleState.Off);
        await TestSupport.WaitUntil(() => TestSupport.Logs().Count(l => l.StartsWith("[influxdb] query failed: error parsing query", StringComparison.Ordinal)) >= 2);
        await broken.StopAsync();
    }

    [Fact]
    public void LinesAreEscapedAndRowsTakeTheirChannelFromTagOrColumn()
    {
        // The measurement gets a backslash before spaces and commas, the channel tag also before
        // "=", and the string field before the quote and the backslash; the last argument, 5, is
        // appended as the timestamp.
        Assert.Equal("m\\ 1\\,x,channel=a\\=b\\,c\\ d payload=\"q\\\"\\\\\" 5", InfluxDBReference.FormatLine("m 1,x", "a=b,c d", "q\"\\", 5));
        using var answer = JsonDocument.Parse("""
            {"results":[{"series":[
              {"name":"m","tags":{"channel":"t"},"columns":["time","last"],"values":[[1,"x"]]},
              {"name":"m","columns":["time","channel","payload"],"values":[[1,"c1",2.5],[2,"c2",null]]},
              {"name":"m","columns":["time","payload"],"values":[[1,"y"]]}]}]}
            """);
        // The first series takes channel t from its tags. The second takes each channel from its
        // channel column, turning 2.5 into "2.5" and null into an empty string. The third has
        // neither a tag nor a column and yields a null channel.
        Assert.Equal([("t", "x"), ("c1", "2.5"), ("c2", ""), (null, "y")], InfluxDBReference.ReadRows(answer).ToList());
    }
}

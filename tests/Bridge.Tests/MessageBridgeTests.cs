using Xunit;

namespace App.Tests;

public class MessageBridgeTests
{
    private static async Task<(RecordingBridge Source, RecordingBridge Target)> ConnectAsync(ToggleState mode, string? script = null)
    {
        var source = new RecordingBridge(["a", "b"]);
        if (script is not null)
        {
            var dir = TestSupport.TempDir();
            File.WriteAllText(Path.Combine(dir, "t.js"), script);
            File.WriteAllText(Path.Combine(dir, "c.toml"), $"[read]\ntype = \"mqtt\"\ninput-path = \"{dir}/t.js\"\n[write]\ntype = \"file\"");
            source.SetFilter(new TomlConfig(Path.Combine(dir, "c.toml")));
        }
        var target = new RecordingBridge();
        await source.ConnectAsync2(target, 1000, mode);
        return (source, target);
    }

    [Fact]
    public async Task ConnectSubscribesEachChannelAndPublishForwardsInOrder()
    {
        var (source, target) = await ConnectAsync(ToggleState.Off);
        target.OnDeliver = m => m.Payload == "1" ? Task.Delay(100) : Task.CompletedTask;
        source.Send("a", "1");
        source.Send("b", "2");
        source.Send("a", "1");
        await source.DisconnectAsync2();
        Assert.Equal(["a", "b"], source.Subscribed);
        Assert.Equal(["1", "2", "1"], target.Delivered.Select(m => m.Payload));
        Assert.True(DateTime.TryParse(target.Delivered[0].Timestamp, out _));
        source.Send("a", "3");
        Assert.Equal(3, target.Delivered.Count);
    }

    [Fact]
    public async Task ChangesOnlyDropsARepeatedValueOfTheSameChannel()
    {
        var (source, target) = await ConnectAsync(ToggleState.On);
        foreach (var (channel, payload) in new[] { ("a", "1"), ("a", "1"), ("b", "1"), ("a", "2"), ("a", "1") })
            source.Send(channel, payload);
        await source.DisconnectAsync2();
        Assert.Equal(["a1", "b1", "a2", "a1"], target.Delivered.Select(m => m.Channel + m.Payload));
    }

    [Fact]
    public async Task TheFilterSeesEachValueFirst()
    {
        var (source, target) = await ConnectAsync(ToggleState.Off, "function transform(current, last) { return current.Payload !== 'drop'; }");
        source.Send("a", "drop");
        source.Send("a", "keep");
        await source.DisconnectAsync2();
        Assert.Equal(["keep"], target.Delivered.Select(m => m.Payload));
    }

    [Fact]
    public async Task ThePendingCountLimitsForwardingAndDrainsOnce()
    {
        var (source, target) = await ConnectAsync(ToggleState.Off);
        var drained = 0;
        source.AddDrained((_, _) => drained++);
        source.SetPendingCount(2);
        target.OnDeliver = m => m.Payload == "1" ? throw new IOException("disk full") : Task.CompletedTask;
        for (var i = 1; i <= 4; i++)
            source.Send("a", i.ToString());
        await source.DisconnectAsync2();
        Assert.Equal(["2"], target.Delivered.Select(m => m.Payload));
        Assert.Equal(1, drained);
        Assert.True(TestSupport.Logged("Delivery of a failed: disk full"));

        source.SetPendingCount(-1);
        await source.ConnectAsync2(target, 1000, ToggleState.Off);
        source.Send("a", "5");
        await source.DisconnectAsync2();
        Assert.Equal(["2", "5"], target.Delivered.Select(m => m.Payload));
        Assert.Equal(1, drained);
    }
}

/*
 * Tests of MessageBridge forwarding, using RecordingBridge for both ends: a source with channels a
 * and b is connected to a bare target, messages are sent, and DisconnectAsync is awaited before
 * the target's Delivered list is checked. The tests show that order is kept even when one delivery
 * is slow, and that nothing gets through after disconnecting. They also show that failed
 * deliveries are logged, and that a pending count caps how many messages are forwarded and raises
 * the drained event once.
 */
using Xunit;

namespace App.Tests;

public class MessageBridgeTests
{
    private static async Task<(RecordingBridge Source, RecordingBridge Target)> ConnectAsync()
    {
        var source = new RecordingBridge(["a", "b"]);
        var target = new RecordingBridge();
        await source.ConnectAsync(target, 1000, ToggleState.Off);
        return (source, target);
    }

    [Fact]
    public async Task PublishForwardsInOrderUntilDisconnected()
    {
        var (source, target) = await ConnectAsync();
        // Delivery of payload 1 is held for 100 ms, so 2 could overtake it if deliveries ran side
        // by side; the expected order 1, 2, 1 rules that out.
        target.OnDeliver = m => m.Payload == "1" ? Task.Delay(100) : Task.CompletedTask;
        source.Send("a", "1");
        source.Send("b", "2");
        source.Send("a", "1");
        await source.DisconnectAsync();
        Assert.Equal(["1", "2", "1"], target.Delivered.Select(m => m.Payload));
        Assert.True(DateTime.TryParse(target.Delivered[0].Timestamp, out _));
        // After DisconnectAsync a Send no longer reaches the target, so the count stays at 3.
        source.Send("a", "3");
        Assert.Equal(3, target.Delivered.Count);
    }

    [Fact]
    public async Task ThePendingCountLimitsForwardingAndDrainsOnce()
    {
        var (source, target) = await ConnectAsync();
        var drained = 0;
        source.AddDrained((_, _) => drained++);
        // With a pending count of 2 only messages 1 and 2 are forwarded; 1 throws in the target
        // and is only logged, so 2 is the sole delivery and drained fires once.
        source.SetPendingCount(2);
        target.OnDeliver = m => m.Payload == "1" ? throw new IOException("disk full") : Task.CompletedTask;
        for (var i = 1; i <= 4; i++)
            source.Send("a", i.ToString());
        await source.DisconnectAsync();
        Assert.Equal(["2"], target.Delivered.Select(m => m.Payload));
        Assert.Equal(1, drained);
        Assert.True(TestSupport.Logged("Delivery of a failed: disk full"));

        // A negative pending count lifts the limit for the next connection, and drained is not
        // raised again.
        source.SetPendingCount(-1);
        await source.ConnectAsync(target, 1000, ToggleState.Off);
        source.Send("a", "5");
        await source.DisconnectAsync();
        Assert.Equal(["2", "5"], target.Delivered.Select(m => m.Payload));
        Assert.Equal(1, drained);
    }
}

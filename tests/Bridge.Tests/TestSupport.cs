/*
 * Shared test helpers. A module initializer points the static Serilog logger at a sink that stores
 * each rendered message in Lines, and Logs, Logged and ClearLogs read or reset that list under a
 * lock. Test parallelization is off for the assembly, so tests take turns with the shared log
 * buffer and servers. Other helpers read server ports from environment variables, make temporary
 * directories and configs, poll for a condition, start a worker and connect an MQTT client.
 * RecordingBridge gives tests a source to publish from and a target that records what arrives.
 */
using System.Runtime.CompilerServices;
using MQTTnet;
using Serilog;
using Serilog.Core;
using Serilog.Events;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>Captured log lines, the servers of tests/run.sh, temporary files, a started BridgeWorker.</summary>
internal static class TestSupport
{
    /// <summary>
    /// Rendered log messages shared by all tests; clearing it before a step keeps earlier lines out
    /// of that step's assertions.
    /// </summary>
    private static readonly List<string> Lines = new();

    public static int MqttPort => Port("BRIDGE_TEST_MQTT_PORT", 18830);
    public static int InfluxPort => Port("BRIDGE_TEST_INFLUX_PORT", 18086);
    public static int PgPort => Port("BRIDGE_TEST_PG_PORT", 5432);

    /// <summary>
    /// A variable that is unset or not a number gives the fallback; for example, with
    /// BRIDGE_TEST_PG_PORT unset the port is 5432.
    /// </summary>
    public static int Port(string variable, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(variable), out var port) ? port : fallback;

    /// <summary>
    /// Runs when the assembly loads, before any test, so every event at Debug or above is captured.
    /// </summary>
    [ModuleInitializer]
    internal static void CaptureLogs()
        => Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new Sink()).CreateLogger();

    public static string[] Logs()
    {
        lock (Lines)
            return Lines.ToArray();
    }

    public static void ClearLogs()
    {
        lock (Lines)
            Lines.Clear();
    }

    public static bool Logged(string part) => Logs().Any(line => line.Contains(part, StringComparison.Ordinal));

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static TomlConfig LoadConfig(string toml)
    {
        var path = Path.Combine(TempDir(), "c.toml");
        File.WriteAllText(path, toml);
        return new TomlConfig(path);
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        // The condition is checked every 50 ms; on timeout the exception carries the whole
        // captured log.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("condition not met; log:\n" + string.Join('\n', Logs()));
            await Task.Delay(50);
        }
    }

    /// <summary>Starts a BridgeWorker on the config text and waits until it runs or fails.</summary>
    public static async Task<BridgeWorker> StartWorkerAsync(string toml)
    {
        var path = Path.Combine(TempDir(), "config.toml");
        File.WriteAllText(path, toml);
        // Logs are cleared first, so the wait sees only lines from this worker.
        ClearLogs();
        var worker = new BridgeWorker(new ChannelName(path));
        await worker.StartAsync(CancellationToken.None);
        // The wait ends on a logged start text from the string table or on a faulted execution
        // task, so a failed start returns the worker and the test can then await ExecuteTask for
        // the error.
        await WaitUntil(() => Logged(Strings.StringTable.GetText140()) || worker.ExecuteTask!.IsFaulted);
        return worker;
    }

    public static async Task<IMqttClient> ConnectMqttAsync()
    {
        var client = new MqttClientFactory().CreateMqttClient();
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", MqttPort).Build());
        return client;
    }

    /// <summary>
    /// Payloads are sent with at-least-once delivery, and retain is off unless asked for.
    /// </summary>
    public static Task PublishAsync(this IMqttClient client, string topic, string payload, bool retain = false)
        => client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload)
            .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce).WithRetainFlag(retain).Build());

    private sealed class Sink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            lock (Lines)
                Lines.Add(logEvent.RenderMessage());
        }
    }
}

/// <summary>A source that tests publish through, and a target that keeps what it is handed.</summary>
internal sealed class RecordingBridge : MessageBridge
{
    public RecordingBridge(IReadOnlyList<string>? channels = null) : base(channels) { }

    public List<BridgeMessage> Delivered { get; } = new();

    public Func<BridgeMessage, Task>? OnDeliver { get; set; }

    public override Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;

    public override Task StopAsync() => Task.CompletedTask;

    /// <summary>
    /// OnDeliver runs before the message is recorded, so a throwing hook keeps it out of Delivered
    /// and a delaying hook holds the record back.
    /// </summary>
    public override async Task DeliverAsync(BridgeMessage message)
    {
        if (OnDeliver is not null)
            await OnDeliver(message);
        lock (Delivered)
            Delivered.Add(message);
    }

    /// <summary>
    /// Exposes the protected Publish so tests can send as a source.
    /// </summary>
    public void Send(string channel, string payload) => Publish(channel, payload);
}

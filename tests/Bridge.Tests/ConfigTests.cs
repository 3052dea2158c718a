/*
 * Checks how TestSupport.LoadConfig and DeviceFactory report bad configuration. Some errors throw
 * FormatException at load or at device creation; others fault a started BridgeWorker's ExecuteTask
 * and show up in the log.
 */
using Xunit;

namespace App.Tests;

public class ConfigTests
{
    /// <summary>
    /// Each case lacks exactly one of the [read] table, its type, the [write] table or its type,
    /// and the message must name that missing piece.
    /// </summary>
    [Theory]
    [InlineData("[write]\ntype = \"file\"", "[config] the [read] table is missing")]
    [InlineData("[read]\nhost = \"x\"\n[write]\ntype = \"file\"", "[config] [read] has no 'type'")]
    [InlineData("[read]\ntype = \"mqtt\"", "[config] the [write] table is missing")]
    [InlineData("[read]\ntype = \"mqtt\"\n[write]\npath = \"x\"", "[config] [write] has no 'type'")]
    public void MissingTablesAndTypesAreConfigErrors(string toml, string message)
        => Assert.Equal(message, Assert.Throws<FormatException>(() => TestSupport.LoadConfig(toml)).Message);

    [Fact]
    public void ListsAreStringArraysOrEmpty()
    {
        var config = TestSupport.LoadConfig("[read]\ntype = \"mqtt\"\ntopics = [\"a\", \"b/#\"]\nbad = \"x\"\nmixed = [\"a\", 1]\n[write]\ntype = \"file\"");
        // The key " Topics " still finds topics, so the lookup trims the key and ignores case;
        // GetSecondaryList reads [write], which has no topics, and gives an empty list instead of
        // throwing.
        Assert.Equal(["a", "b/#"], config.GetPrimaryList(" Topics "));
        Assert.Empty(config.GetSecondaryList("topics"));
        Assert.Equal("[read] 'bad' must be a list of strings", Assert.Throws<FormatException>(() => config.GetPrimaryList("bad")).Message);
        // An array with a non-string element is rejected just as a plain string value is.
        Assert.Throws<FormatException>(() => config.GetPrimaryList("mixed"));
    }

    [Fact]
    public void SecretsComeInlineOrFromTheirEnvironmentVariableButNotBoth()
    {
        // The variable is set for the whole test process before any device is created, so
        // password-env can resolve it.
        Environment.SetEnvironmentVariable("BRIDGE_TEST_SECRET", "s3cret");
        const string read = "[read]\ntype = \"mqtt\"\nhost = \"127.0.0.1\"\n";
        var both = TestSupport.LoadConfig(read + "[write]\ntype = \"mqtt\"\nhost = \"h\"\npassword = \"p\"\npassword-env = \"BRIDGE_TEST_SECRET\"");
        // Loading itself succeeds; the conflict and the unset variable are only reported when
        // CreateSecondaryDevice resolves the secrets.
        Assert.Equal("[config] a secret is set both inline and through its -env variable: password.",
            Assert.Throws<FormatException>(() => DeviceFactory.CreateSecondaryDevice(both)).Message);

        var unset = TestSupport.LoadConfig(read + "[write]\ntype = \"mqtt\"\nhost = \"h\"\npassword-env = \"BRIDGE_TEST_UNSET\"");
        Assert.Equal("[config] environment variable not set: 'BRIDGE_TEST_UNSET'",
            Assert.Throws<FormatException>(() => DeviceFactory.CreateSecondaryDevice(unset)).Message);

        // The logs are cleared so that Logged can only match the warning from the device created
        // next.
        TestSupport.ClearLogs();
        Assert.IsType<MQTTReference>(DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig(read + "[write]\ntype = \"mqtt\"\nhost = \"h\"\npassword = \"p\"")));
        Assert.True(TestSupport.Logged("[config] 'password' is set inline"));
    }

    [Theory]
    [InlineData("[read]\ntype = \"mqtt\"\ninterval = \"0\"\n[write]\ntype = \"file\"\npath = \"x\"", "[read] 'interval' must be a positive whole number of milliseconds")]
    [InlineData("[read]\ntype = \"mqtt\"\nchanges-only = \"yes\"\n[write]\ntype = \"file\"\npath = \"x\"", "[read] 'changes-only' must be \"on\" or \"off\"")]
    [InlineData("[read]\ntype = \"mqtt\"\n[write]\ntype = \"fax\"", "[write] unknown type 'fax'")]
    [InlineData("[read]\ntype = \"modbus\"\n[write]\ntype = \"file\"\npath = \"x\"", "[read] unknown type 'modbus'")]
    public async Task ConfigErrorsAreLoggedAndTheWorkerEnds(string toml, string message)
    {
        var worker = await TestSupport.StartWorkerAsync(toml);
        // These errors don't surface from StartWorkerAsync; the worker starts and its ExecuteTask
        // then ends with the FormatException, whose message is also logged.
        await Assert.ThrowsAsync<FormatException>(() => worker.ExecuteTask!);
        Assert.Contains(message, TestSupport.Logs());
    }

    [Fact]
    public async Task AMissingConfigFileIsLogged()
    {
        TestSupport.ClearLogs();
        // The path given to ChannelName is the config file the worker tries to load, so
        // ExecuteTask ends with FileNotFoundException after logging that path.
        var worker = new BridgeWorker(new ChannelName("/nonexistent/bridge.toml"));
        await worker.StartAsync(CancellationToken.None);
        await Assert.ThrowsAsync<FileNotFoundException>(() => worker.ExecuteTask!);
        Assert.Contains("Config file not found: /nonexistent/bridge.toml", TestSupport.Logs());
    }
}

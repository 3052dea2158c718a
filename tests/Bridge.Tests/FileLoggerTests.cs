/*
 * Checks the CSV that FileLogger writes: how fields are quoted, when the header line appears, and
 * how the {{DATE}} placeholder picks the file.
 */
using Xunit;

namespace App.Tests;

public class FileLoggerTests
{
    [Fact]
    public async Task WritesQuotedCsvWithAHeaderOnlyIntoANewFile()
    {
        var path = Path.Combine(TestSupport.TempDir(), "out.csv");
        // Two loggers in turn write to one path; the second appends to the existing file and adds
        // no second header.
        for (var run = 0; run < 2; run++)
        {
            var logger = new FileLogger(path, "TRUE");
            await logger.StartAsync(CancellationToken.None);
            await logger.DeliverAsync(new BridgeMessage("s/" + run, "a,\"b\"\nc", "t"));
            await logger.StopAsync();
        }
        // A payload holding a comma, quotes and a newline is wrapped in quotes, with each inner
        // quote doubled and the newline kept.
        Assert.Equal("Channel,Timestamp,Payload\ns/0,t,\"a,\"\"b\"\"\nc\"\ns/1,t,\"a,\"\"b\"\"\nc\"\n", File.ReadAllText(path));
    }

    [Fact]
    public async Task TheDatePlaceholderGivesOneFileADayAndNoHeaderUnlessAsked()
    {
        var dir = TestSupport.TempDir();
        var logger = new FileLogger(Path.Combine(dir, "b-{{DATE}}.csv"), "");
        await logger.StartAsync(CancellationToken.None);
        await logger.DeliverAsync(new BridgeMessage("c", "1", "t"));
        await logger.StopAsync();
        Assert.Equal("c,t,1\n", File.ReadAllText(Path.Combine(dir, $"b-{DateTime.Now:yyyy-MM-dd}.csv")));
    }
}

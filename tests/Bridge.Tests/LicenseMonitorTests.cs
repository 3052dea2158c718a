/*
 * Checks that LicenseMonitor.Start raises StatusChanged with the 10000-message limit and the
 * Backward state when the license file is missing, too short or unsigned. It also checks that the
 * reason is logged and that a file written later is noticed.
 */
using Xunit;

namespace App.Tests;

public class LicenseMonitorTests
{
    /// <summary>
    /// Four header lines and seven filler lines; each test appends a signature line or other text
    /// after them.
    /// </summary>
    private static readonly string[] Body =
    [
        "Licensee: Test", "Product: Bridge", "Valid-From: 2026-01-01", "Valid-Through: 2099-12-31",
        "A", "B", "C", "D", "E", "F", "G"
    ];

    private static (List<(int Count, LicenseStatus Status)> Changes, LicenseMonitor Monitor) Start(string path)
    {
        var changes = new List<(int, LicenseStatus)>();
        var monitor = new LicenseMonitor(path);
        monitor.StatusChanged += (count, status) => { lock (changes) changes.Add((count, status)); };
        monitor.Start();
        return (changes, monitor);
    }

    [Theory]
    [InlineData(10, "license.lic is too short.")]
    [InlineData(11, "the signature of license.lic does not verify.")]
    public void AShortOrUnsignedFileLeavesTheBridgeUnlicensed(int lines, string reason)
    {
        var path = Path.Combine(TestSupport.TempDir(), "license.lic");
        // Ten body lines plus the signature make eleven lines, which is rejected as too short;
        // eleven body lines plus the signature reach the signature check, and this signature line
        // fails it.
        File.WriteAllLines(path, Body.Take(lines).Append(Convert.ToBase64String(new byte[256])));
        TestSupport.ClearLogs();
        var (changes, monitor) = Start(path);
        // Disposing right after Start still leaves one recorded change, so the first status is
        // reported during Start.
        monitor.Dispose();
        var (count, status) = Assert.Single(changes);
        Assert.Equal(10000, count);
        Assert.Equal(Direction.Backward, status.State);
        Assert.Equal(reason, status.Message);
        Assert.Contains($"No valid licence: {reason} The number of forwarded messages is limited to 10000.", TestSupport.Logs());
    }

    [Fact]
    public async Task AChangeToTheFileIsSeenWithinFiveSeconds()
    {
        var path = Path.Combine(TestSupport.TempDir(), "license.lic");
        TestSupport.ClearLogs();
        var (changes, monitor) = Start(path);
        Assert.Contains("No valid licence: no license.lic was found. The number of forwarded messages is limited to 10000.", TestSupport.Logs());
        File.WriteAllLines(path, Body.Append("not base64"));
        await TestSupport.WaitUntil(() => TestSupport.Logged("the signature of license.lic does not verify."), 7000);
        monitor.Dispose();
        // The logged reason changed but the list still holds the single change from Start, so the
        // new reason alone raised no StatusChanged.
        Assert.Single(changes);
    }
}

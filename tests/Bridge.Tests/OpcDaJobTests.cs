using Xunit;

namespace App.Tests;

/// <summary>
/// A managed OPC DA server object for the tests: it stands in the place of the COM server and
/// implements the server, item management and synchronous read interfaces of OpcDaNative.cs.
/// </summary>
internal sealed class FakeOpcDaServer : IFileEnumerator, IItemCollection, IItemEnumerator
{
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, (short Quality, object Value)> Values = new();
    public readonly List<string> Calls = new();
    private readonly List<string> _handles = new();

    public void Open(string name, bool active, int rate, int handle, nint bias, nint deadband, int locale,
        out int serverHandle, out int revisedRate, ref Guid iid, out object result)
    {
        Calls.Add($"Open {name} {active} {rate}");
        (serverHandle, revisedRate, result) = (7, rate, this);
    }

    public void GetName(int index, int flags, out string name) => name = index == -1073479679 ? "Unknown item ID" : "Failed";

    public void SetEnabled(int handle, bool enabled) => Calls.Add($"SetEnabled {handle} {enabled}");

    public void FetchDetails(int count, ItemDetails[] items, out RecordInfo[] records, out int[] errors)
    {
        _handles.Add(items[0].Path);
        (records, errors) = ([new RecordInfo { Id = _handles.Count }], [Values.ContainsKey(items[0].Path) ? 0 : -1073479679]);
    }

    public void ValidateDetails(int count, ItemDetails[] items, bool blobUpdate, out RecordInfo[] records, out int[] errors)
        => throw new NotSupportedException();

    public void FetchIds(int count, int[] ids, out int[] errors)
    {
        Calls.Add("FetchIds " + string.Join(",", ids));
        errors = [];
    }

    public void Enumerate(ItemKind kind, int count, int[] ids, out ItemSummary[] items, out int[] errors)
    {
        var values = ids.Select(id => Values[_handles[id - 1]]).ToArray();
        items = values.Select(v => new ItemSummary { Mode = v.Quality, Payload = v.Value }).ToArray();
        errors = values.Select(v => v.Value is null ? 1 : 0).ToArray();
    }

    public void Bind(string name, ref Guid iid, out object result) => throw new NotSupportedException();

    public void GetCount(out nint count) => throw new NotSupportedException();

    public void Resolve(int kind, ref Guid iid, out object result) => throw new NotSupportedException();
}

public class OpcDaJobTests
{
    private sealed class Source(FakeOpcDaServer server, IReadOnlyList<string> items)
        : PersistentGreaterAlert("Test.Server", "", "50", "good-or-uncertain", items)
    {
        protected override object CreateServer(string progId, string? host) => server;
    }

    [Fact]
    public async Task ItemsAreReadAtTheUpdateRateAndFilteredByQuality()
    {
        var server = new FakeOpcDaServer();
        server.Values["good"] = (0xC0, 1.5);
        server.Values["uncertain"] = (0x40 | 0x14, "u");
        server.Values["bad"] = (0x00, 3);
        server.Values["broken"] = (0xC0, null!);
        var source = new Source(server, ["good", "uncertain", "bad", "broken", "missing"]);
        TestSupport.ClearLogs();
        await source.StartAsync(CancellationToken.None);
        var target = new RecordingBridge();
        await source.ConnectAsync(target, 1000, ToggleState.On);
        await TestSupport.WaitUntil(() => target.Delivered.Count >= 2);
        server.Values["good"] = (0xC0, 2.5);
        await TestSupport.WaitUntil(() => target.Delivered.Count >= 3);
        await source.DisconnectAsync();
        await source.StopAsync();

        Assert.Equal(["good=1.5", "uncertain=u", "good=2.5"], target.Delivered.Select(m => m.Channel + "=" + m.Payload));
        Assert.Contains("[opcda] item missing: Unknown item ID", TestSupport.Logs());
        Assert.Contains("[opcda] item broken: Failed", TestSupport.Logs());
        Assert.Equal(["Open Bridge True 50", "FetchIds 1,2,3,4", "SetEnabled 7 True"], server.Calls);
    }

    [Fact]
    public async Task WithoutComTheStartFails()
    {
        var source = DeviceFactory.CreatePrimaryDevice(TestSupport.LoadConfig("[read]\ntype = \"opcda\"\nprog-id = \"Vendor.OPC.1\"\nitems = [\"a\"]\n[write]\ntype = \"file\""));
        await Assert.ThrowsAnyAsync<PlatformNotSupportedException>(() => source.StartAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("", "1000", "all", "[opcda] 'prog-id' is required")]
    [InlineData("P", "0", "all", "[opcda] 'update-rate' must be a positive whole number of milliseconds")]
    [InlineData("P", "", "bad", "[opcda] 'quality' must be all, good or good-or-uncertain")]
    public void BadSettingsAreConfigErrors(string progId, string rate, string quality, string message)
        => Assert.Equal(message, Assert.Throws<FormatException>(() => new PersistentGreaterAlert(progId, "", rate, quality, [])).Message);
}

/*
 * Tests of the OPC DA read side, PersistentGreaterAlert, against FakeOpcDaServer, a managed object
 * that takes the COM server's place through an override of CreateServer. The fake hands out group
 * handle 7 and numbers items in the order they are added. It keeps a quality and value per item ID
 * in Values and records group and item calls in Calls, so the test can check setup and teardown.
 * The other tests check that the start fails without COM and that bad settings throw
 * FormatException with the expected message.
 */
using Xunit;

namespace App.Tests;

/// <summary>
/// A managed OPC DA server object for the tests: it stands in the place of the COM server and
/// implements the server, item management and synchronous read interfaces of OpcDaNative.cs.
/// </summary>
internal sealed class FakeOpcDaServer : IOPCServer, IOPCItemMgt, IOPCSyncIO
{
    /// <summary>
    /// Item ID to quality and value; the test changes entries while the source keeps reading them.
    /// </summary>
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, (short Quality, object Value)> Values = new();
    public readonly List<string> Calls = new();
    /// <summary>
    /// Item IDs in the order they were added; server handle n is the ID at index n-1, which Read
    /// relies on.
    /// </summary>
    private readonly List<string> _handles = new();

    public void AddGroup(string name, bool active, int rate, int handle, nint bias, nint deadband, int locale,
        out int serverHandle, out int revisedRate, ref Guid iid, out object result)
    {
        // Returns group handle 7, the requested rate as the revised rate, and itself as the group
        // object, so one instance also serves the item and read interfaces.
        Calls.Add($"AddGroup {name} {active} {rate}");
        (serverHandle, revisedRate, result) = (7, rate, this);
    }

    /// <summary>
    /// Maps the code that AddItems gives unknown IDs to the text the test expects in the log; any
    /// other code reads Failed.
    /// </summary>
    public void GetErrorString(int error, int locale, out string text) => text = error == -1073479679 ? "Unknown item ID" : "Failed";

    public void RemoveGroup(int handle, bool force) => Calls.Add($"RemoveGroup {handle} {force}");

    public void AddItems(int count, OPCITEMDEF[] items, out OPCITEMRESULT[] results, out int[] errors)
    {
        // Only the first item of each call is used, so handles line up only when items are added
        // one per call; an ID missing from Values gets the unknown-item error but still takes a
        // handle.
        _handles.Add(items[0].szItemID);
        (results, errors) = ([new OPCITEMRESULT { hServer = _handles.Count }], [Values.ContainsKey(items[0].szItemID) ? 0 : -1073479679]);
    }

    public void ValidateItems(int count, OPCITEMDEF[] items, bool blobUpdate, out OPCITEMRESULT[] results, out int[] errors)
        => throw new NotSupportedException();

    public void RemoveItems(int count, int[] ids, out int[] errors)
    {
        Calls.Add("RemoveItems " + string.Join(",", ids));
        errors = [];
    }

    public void Read(OPCDATASOURCE source, int count, int[] ids, out OPCITEMSTATE[] states, out int[] errors)
    {
        // Handle 1 maps to the first added ID; an item whose value is null yields error 1, which
        // GetErrorString turns into Failed.
        var values = ids.Select(id => Values[_handles[id - 1]]).ToArray();
        states = values.Select(v => new OPCITEMSTATE { wQuality = v.Quality, vDataValue = v.Value }).ToArray();
        errors = values.Select(v => v.Value is null ? 1 : 0).ToArray();
    }

    public void GetGroupByName(string name, ref Guid iid, out object result) => throw new NotSupportedException();

    public void GetStatus(out nint status) => throw new NotSupportedException();

    public void CreateGroupEnumerator(int scope, ref Guid iid, out object result) => throw new NotSupportedException();
}

public class OpcDaTests
{
    private sealed class Source(FakeOpcDaServer server, IReadOnlyList<string> items)
        : PersistentGreaterAlert("Test.Server", "", "50", "good-or-uncertain", items)
    {
        /// <summary>
        /// Hands back the fake instead of creating a COM object for the ProgID.
        /// </summary>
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
        // missing is not in Values, so AddItems reports it unknown; broken has a null value, so
        // Read reports an error for it.
        var source = new Source(server, ["good", "uncertain", "bad", "broken", "missing"]);
        TestSupport.ClearLogs();
        await source.StartAsync(CancellationToken.None);
        var target = new RecordingBridge();
        // Items are read every 50 ms, yet the expected list has no repeats of unchanged values, so
        // with ToggleState.On only changes are delivered; bad is left out by the good-or-uncertain
        // setting.
        await source.ConnectAsync(target, 1000, ToggleState.On);
        await TestSupport.WaitUntil(() => target.Delivered.Count >= 2);
        server.Values["good"] = (0xC0, 2.5);
        await TestSupport.WaitUntil(() => target.Delivered.Count >= 3);
        await source.DisconnectAsync();
        await source.StopAsync();

        Assert.Equal(["good=1.5", "uncertain=u", "good=2.5"], target.Delivered.Select(m => m.Channel + "=" + m.Payload));
        Assert.Contains("[opcda] item missing: Unknown item ID", TestSupport.Logs());
        Assert.Contains("[opcda] item broken: Failed", TestSupport.Logs());
        // missing took handle 5 but failed, so only handles 1 to 4 are removed, and then group 7
        // is removed with force.
        Assert.Equal(["AddGroup Bridge True 50", "RemoveItems 1,2,3,4", "RemoveGroup 7 True"], server.Calls);
    }

    [Fact]
    public async Task WithoutComTheStartFails()
    {
        // This config builds the real OPC DA device, whose start needs COM;
        // PlatformNotSupportedException or a subclass is expected where COM is not available.
        var source = DeviceFactory.CreatePrimaryDevice(TestSupport.LoadConfig("[read]\ntype = \"opcda\"\nprog-id = \"Vendor.OPC.1\"\nitems = [\"a\"]\n[write]\ntype = \"file\""));
        await Assert.ThrowsAnyAsync<PlatformNotSupportedException>(() => source.StartAsync(CancellationToken.None));
    }

    /// <summary>
    /// An empty prog-id, a zero update rate and an unknown quality each fail in the constructor;
    /// the empty rate in the third case is accepted.
    /// </summary>
    [Theory]
    [InlineData("", "1000", "all", "[opcda] 'prog-id' is required")]
    [InlineData("P", "0", "all", "[opcda] 'update-rate' must be a positive whole number of milliseconds")]
    [InlineData("P", "", "bad", "[opcda] 'quality' must be all, good or good-or-uncertain")]
    public void BadSettingsAreConfigErrors(string progId, string rate, string quality, string message)
        => Assert.Equal(message, Assert.Throws<FormatException>(() => new PersistentGreaterAlert(progId, "", rate, quality, [])).Message);
}

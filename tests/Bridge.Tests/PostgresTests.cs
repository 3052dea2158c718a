/*
 * Tests of the PostgreSQL bridge, Reference, against the database on TestSupport.PgPort. SqlAsync
 * opens its own data source for each call to create, change, read and drop tables, joining each
 * row with a pipe. One test writes each delivered value as a row and then logs a failed delivery
 * once the table is gone. Another polls a query and publishes only the listed channels. The rest
 * check a TLS start against an unverified certificate, identifier quoting and the column count.
 */
using Npgsql;
using Xunit;

namespace App.Tests;

public class PostgresTests
{
    /// <summary>
    /// Connection keys shared by the read and write sections; extra adds the table, query, password
    /// or TLS keys.
    /// </summary>
    private static string Server(string extra)
        => $"host = \"127.0.0.1\"\nport = \"{TestSupport.PgPort}\"\ndatabase = \"bridge_test\"\nusername = \"bridge\"\n{extra}\n";

    private static async Task<List<string>> SqlAsync(string sql)
    {
        await using var dataSource = NpgsqlDataSource.Create($"Host=127.0.0.1;Port={TestSupport.PgPort};Database=bridge_test;Username=bridge;Password=bridge");
        await using var reader = await dataSource.CreateCommand(sql).ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync())
            rows.Add(string.Join('|', Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return rows;
    }

    [Fact]
    public async Task EachValueIsARowAndAMissingTableIsLogged()
    {
        var table = "r" + Guid.NewGuid().ToString("N")[..8];
        await SqlAsync($"CREATE TABLE \"{table}\" (ch text, val double precision, at timestamptz)");
        // The write config names this variable in password-env instead of holding the password
        // itself.
        Environment.SetEnvironmentVariable("BRIDGE_TEST_PG_PASSWORD", "bridge");
        var target = DeviceFactory.CreateSecondaryDevice(TestSupport.LoadConfig("[read]\ntype = \"mqtt\"\n[write]\ntype = \"postgresql\"\n"
            + Server($"table = \"{table}\"\ncolumns = [\"ch\", \"val\", \"at\"]\npassword-env = \"BRIDGE_TEST_PG_PASSWORD\"")));
        await target.StartAsync(CancellationToken.None);
        var source = new RecordingBridge(["s"]);
        await source.ConnectAsync(target, 1000, ToggleState.Off);
        source.Send("s/1", "21.5");
        await source.DisconnectAsync();
        // val holds 21.5 taken from the payload, and at is set close to the current time, checked
        // within one minute.
        Assert.Equal(["s/1|21.5|True"], await SqlAsync($"SELECT ch, val, at > now() - interval '1 minute' FROM \"{table}\""));
        // With the table dropped the next delivery fails; the error names the table and is only
        // logged.
        await SqlAsync($"DROP TABLE \"{table}\"");
        await source.ConnectAsync(target, 1000, ToggleState.Off);
        source.Send("s/1", "22");
        await source.DisconnectAsync();
        await target.StopAsync();
        Assert.Contains(TestSupport.Logs(), l => l.StartsWith("Delivery of s/1 failed:", StringComparison.Ordinal) && l.Contains(table));
    }

    [Fact]
    public async Task ListedChannelsOfTheQueryArePublishedEachInterval()
    {
        var table = "q" + Guid.NewGuid().ToString("N")[..8];
        await SqlAsync($"CREATE TABLE {table} (channel text, payload text, timestamp timestamptz); INSERT INTO {table} VALUES ('a', '1', now()), ('b', '2', now()), ('c', '3', now())");
        var source = DeviceFactory.CreatePrimaryDevice(TestSupport.LoadConfig("[read]\ntype = \"postgresql\"\n"
            + Server($"password = \"bridge\"\nquery = \"SELECT * FROM {table} ORDER BY channel\"\nchannels = [\"a\", \"c\"]\nssl = \"true\"\ndisable-certificate-validation = \"true\"")
            + "[write]\ntype = \"file\"\n"));
        await source.StartAsync(CancellationToken.None);
        var target = new RecordingBridge();
        // The query runs every 100 ms with ToggleState.On: b is not listed and unchanged rows are
        // not sent again, so only a1, c3 and, after the update, a4 arrive; the 300 ms pause leaves
        // time for any repeat to show.
        await source.ConnectAsync(target, 100, ToggleState.On);
        await TestSupport.WaitUntil(() => target.Delivered.Count >= 2);
        await SqlAsync($"UPDATE {table} SET payload = '4' WHERE channel = 'a'");
        await TestSupport.WaitUntil(() => target.Delivered.Count >= 3);
        await Task.Delay(300);
        await source.DisconnectAsync();
        await source.StopAsync();
        Assert.Equal(["a1", "c3", "a4"], target.Delivered.Select(m => m.Channel + m.Payload));
    }

    [Fact]
    public async Task AnUnknownServerCertificateFailsTheStart()
    {
        // TLS is requested here without any way to trust the server's certificate, so the start
        // fails and the reason is logged under [write].
        var target = new Reference("127.0.0.1", TestSupport.PgPort.ToString(), "true", "t", null, "bridge_test", "bridge", "bridge",
            "", [], null, "", "", "", "", "", "", "5");
        TestSupport.ClearLogs();
        await Assert.ThrowsAnyAsync<Exception>(() => target.StartAsync(CancellationToken.None));
        Assert.Contains("[write] tls: TLS server certificate chain not valid (not signed by trusted CA)", TestSupport.Logs());
    }

    [Fact]
    public void IdentifiersAreQuotedAndColumnsNeedThreeNames()
    {
        // The dot splits schema from table, each part is wrapped in double quotes, and inner
        // quotes are doubled.
        Assert.Equal("\"public\".\"my \"\"table\"\"\"", Reference.QuoteIdentifier("public.my \"table\""));
        // Two column names are refused; exactly three are needed.
        Assert.Throws<FormatException>(() => new Reference("h", "", "", "t", null, "", "", "", "", ["a", "b"], null, "", "", "", "", "", "", ""));
    }
}

/*
 * Hosted background service that links two message bridges configured in one TOML file.
 * ExecuteAsync loads the file, reads the interval and mode, and builds the secondary and then the
 * primary device. It then starts a license monitor whose count is passed to the primary, starts
 * both devices, connects the primary to the secondary, and idles until cancelled. Devices close
 * when the primary reports it has drained or when the host calls StopAsync. Each setup failure is
 * logged and rethrown.
 */
using Microsoft.Extensions.Hosting;

namespace App;

internal sealed class BridgeWorker : BackgroundService
{
    private readonly ChannelName _settings;
    private MessageBridge? _primary;
    private MessageBridge? _secondary;
    private LicenseMonitor? _licenseMonitor;

    public BridgeWorker(ChannelName settings)
    {
        _settings = settings;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        TomlConfig configuration;
        int interval;
        ToggleState mode;
        try
        {
            configuration = new TomlConfig(_settings.Path);
            interval = ReadInterval(configuration);
            mode = ReadMode(configuration);
        }
        catch (FileNotFoundException ex)
        {
            // For a missing config file, FileName holds the absolute path TomlConfig checked, so
            // the log names the exact file looked for.
            Log2.LogError(Strings.StringTable.GetText136() + ex.FileName);
            throw;
        }
        catch (FormatException ex)
        {
            Log2.LogError(ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            Log2.LogError(Strings.StringTable.GetText137() + ex.Message);
            throw;
        }
        try
        {
            _secondary = DeviceFactory.CreateSecondaryDevice(configuration);
            _primary = DeviceFactory.CreatePrimaryDevice(configuration);
        }
        catch (FileNotFoundException ex)
        {
            Log2.LogError(Strings.StringTable.GetText138() + ex.FileName);
            throw;
        }
        catch (FormatException ex)
        {
            Log2.LogError(ex.Message);
            throw;
        }
        // The state file sits beside the application binaries, unlike the config path, which
        // TomlConfig resolves against the working directory.
        var statePath = Path.Combine(AppContext.BaseDirectory, Strings.StringTable.GetText139());
        _licenseMonitor = new LicenseMonitor(statePath);
        _licenseMonitor.StatusChanged += OnLicenseStatusChanged;
        // _primary is already assigned at this point, so the null-forgiving use in
        // OnLicenseStatusChanged holds for events raised after Start.
        _licenseMonitor.Start();
        _primary.AddDrained(OnDrained);
        try
        {
            await _secondary.StartAsync(ct);
            await _primary.StartAsync(ct);
            await _primary.ConnectAsync(_secondary, interval, mode);
        }
        catch (Exception ex)
        {
            Log2.LogError(ex.Message);
            throw;
        }
        Log2.LogInformation(Strings.StringTable.GetText140());
        try
        {
            // Keeps ExecuteAsync pending until ct is cancelled; the resulting
            // OperationCanceledException is swallowed so shutdown ends the method normally.
            await Task.Delay(Timeout.Infinite, ct);
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }
    }

    private void OnLicenseStatusChanged(int count, LicenseStatus _)
    {
        _primary!.SetPendingCount(count);
    }

    private async Task CloseDevicesAsync()
    {
        if (_primary != null)
        {
            await _primary.DisconnectAsync();
            await DeviceFactory.DisposeDeviceAsync(_primary);
        }
        if (_secondary != null)
        {
            await DeviceFactory.DisposeDeviceAsync(_secondary);
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        Log2.LogInformation(Strings.StringTable.GetText141());
        // base.StopAsync runs last; it cancels the stopping token and waits for ExecuteAsync, so
        // the monitor and devices close before the idle wait ends.
        _licenseMonitor?.Dispose();
        await CloseDevicesAsync();
        await base.StopAsync(ct);
    }

    private static int ReadInterval(TomlConfig settings)
    {
        string raw = settings.GetPrimarySetting(Strings.StringTable.GetText5());
        // A blank setting falls back to 1000. Otherwise the text must parse as a positive int, so
        // 250 gives 250, while 0, -5 or abc throw FormatException.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 1000;
        }
        if (!int.TryParse(raw, out int value) || value <= 0)
        {
            throw new FormatException(Strings.StringTable.GetText6());
        }
        return value;
    }

    private static ToggleState ReadMode(TomlConfig settings)
    {
        string value = settings.GetPrimarySetting(Strings.StringTable.GetText7());
        // Blank text or the first name in any case gives Off, and the second name gives On.
        return string.IsNullOrWhiteSpace(value) || value.Equals(Strings.StringTable.GetText8(), StringComparison.OrdinalIgnoreCase)
            ? ToggleState.Off
            : value.Equals(Strings.StringTable.GetText9(), StringComparison.OrdinalIgnoreCase)
                ? ToggleState.On
                : throw new FormatException(Strings.StringTable.GetText10());
    }

    private void OnDrained(object? sender, EventArgs e)
    {
        // The close task is discarded, so the handler returns at once without waiting for the
        // devices to shut down.
        _ = CloseDevicesAsync();
    }
}

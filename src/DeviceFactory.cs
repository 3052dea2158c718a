/*
 * Builds the two MessageBridge endpoints from a loaded TomlConfig and tears them down again. Each
 * Create method lowers its table's type setting and compares it, arm by arm, with names from the
 * string table. It then calls the matching constructor with settings read one by one from that
 * same table; an unmatched type throws FormatException. Settings that may come from an environment
 * variable go through ResolveValue, which chooses between the variable and the inline value.
 * DisposeDeviceAsync stops a device and swallows any failure.
 */
namespace App;

/// <summary>
/// Holds no state: every call reads the config afresh and returns a new device, so calling a Create
/// method twice yields two separate instances.
/// </summary>
internal static class DeviceFactory
{
    /// <summary>
    /// Builds the output side from the [write] table; the type name is matched case-insensitively
    /// after lowering.
    /// </summary>
    public static MessageBridge CreateSecondaryDevice(TomlConfig config)
    {
        // Absent keys come back as empty strings, never null, so each constructor gets text for
        // every setting. A type entry that exists but is empty reaches the default arm and throws.
        string raw = config.GetSecondarySetting(Strings.StringTable.GetText14());
        // Arms are tried top to bottom and the first match wins. Against CreatePrimaryDevice, the
        // shared types here get null where the primary passes a value: the fifth Reference
        // argument and its second list, the MQTTReference list, the last two InfluxDBReference
        // arguments and the last four OpcUaClientBridge arguments. MQTTReference instead gets the
        // GetText46 setting where the primary passes null. Arguments are evaluated left to right,
        // so an environment setting naming an unset variable throws before any later setting is
        // read.
        return raw.ToLowerInvariant() switch
        {
            var type when type == Strings.StringTable.GetText15() => new FileLogger(config.GetSecondarySetting(Strings.StringTable.GetText21()), config.GetSecondarySetting(Strings.StringTable.GetText22())),
            var type when type == Strings.StringTable.GetText16() => new Reference(
                config.GetSecondarySetting(Strings.StringTable.GetText23()),
                config.GetSecondarySetting(Strings.StringTable.GetText24()),
                config.GetSecondarySetting(Strings.StringTable.GetText25()),
                config.GetSecondarySetting(Strings.StringTable.GetText26()),
                null,
                config.GetSecondarySetting(Strings.StringTable.GetText27()),
                config.GetSecondarySetting(Strings.StringTable.GetText28()),
                ResolveValue(config.GetSecondaryEnvValue(Strings.StringTable.GetText29()), config.GetSecondarySetting(Strings.StringTable.GetText30()), Strings.StringTable.GetText30()),
                ResolveValue(config.GetSecondaryEnvValue(Strings.StringTable.GetText31()), config.GetSecondarySetting(Strings.StringTable.GetText32()), Strings.StringTable.GetText32()),
                config.GetSecondaryList(Strings.StringTable.GetText33()),
                null,
                config.GetSecondarySetting(Strings.StringTable.GetText34()),
                config.GetSecondarySetting(Strings.StringTable.GetText35()),
                config.GetSecondarySetting(Strings.StringTable.GetText36()),
                config.GetSecondarySetting(Strings.StringTable.GetText37()),
                config.GetSecondarySetting(Strings.StringTable.GetText38()),
                ResolveValue(config.GetSecondaryEnvValue(Strings.StringTable.GetText39()), config.GetSecondarySetting(Strings.StringTable.GetText40()), Strings.StringTable.GetText40()),
                config.GetSecondarySetting(Strings.StringTable.GetText41())),
            var type when type == Strings.StringTable.GetText17() => new MQTTReference(
                config.GetSecondarySetting(Strings.StringTable.GetText23()),
                config.GetSecondarySetting(Strings.StringTable.GetText24()),
                config.GetSecondarySetting(Strings.StringTable.GetText25()),
                config.GetSecondarySetting(Strings.StringTable.GetText28()),
                ResolveValue(config.GetSecondaryEnvValue(Strings.StringTable.GetText29()), config.GetSecondarySetting(Strings.StringTable.GetText30()), Strings.StringTable.GetText30()),
                config.GetSecondarySetting(Strings.StringTable.GetText43()),
                config.GetSecondarySetting(Strings.StringTable.GetText42()),
                config.GetSecondarySetting(Strings.StringTable.GetText44()),
                config.GetSecondarySetting(Strings.StringTable.GetText45()),
                config.GetSecondarySetting(Strings.StringTable.GetText46()),
                config.GetSecondarySetting(Strings.StringTable.GetText47()),
                null,
                config.GetSecondarySetting(Strings.StringTable.GetText34()),
                config.GetSecondarySetting(Strings.StringTable.GetText35())),
            var type when type == Strings.StringTable.GetText18() => new InfluxDBReference(
                config.GetSecondarySetting(Strings.StringTable.GetText23()),
                config.GetSecondarySetting(Strings.StringTable.GetText24()),
                config.GetSecondarySetting(Strings.StringTable.GetText48()),
                config.GetSecondarySetting(Strings.StringTable.GetText27()),
                config.GetSecondarySetting(Strings.StringTable.GetText49()),
                null,
                null),
            var type when type == Strings.StringTable.GetText19() => new OpcUaClientBridge(
                config.GetSecondarySetting(Strings.StringTable.GetText50()),
                config.GetSecondarySetting(Strings.StringTable.GetText43()),
                config.GetSecondarySetting(Strings.StringTable.GetText51()),
                config.GetSecondarySetting(Strings.StringTable.GetText52()),
                config.GetSecondarySetting(Strings.StringTable.GetText28()),
                ResolveValue(config.GetSecondaryEnvValue(Strings.StringTable.GetText29()), config.GetSecondarySetting(Strings.StringTable.GetText30()), Strings.StringTable.GetText30()),
                config.GetSecondarySetting(Strings.StringTable.GetText35()),
                config.GetSecondarySetting(Strings.StringTable.GetText53()),
                config.GetSecondarySetting(Strings.StringTable.GetText54()),
                config.GetSecondarySetting(Strings.StringTable.GetText47()),
                null,
                null,
                null,
                null),
            var type when type == Strings.StringTable.GetText20() => new SmtpTransport(
                config.GetSecondarySetting(Strings.StringTable.GetText23()),
                config.GetSecondarySetting(Strings.StringTable.GetText24()),
                config.GetSecondarySetting(Strings.StringTable.GetText25()),
                config.GetSecondarySetting(Strings.StringTable.GetText28()),
                ResolveValue(config.GetSecondaryEnvValue(Strings.StringTable.GetText29()), config.GetSecondarySetting(Strings.StringTable.GetText30()), Strings.StringTable.GetText30()),
                config.GetSecondarySetting(Strings.StringTable.GetText55()),
                config.GetSecondarySetting(Strings.StringTable.GetText56()),
                config.GetSecondarySetting(Strings.StringTable.GetText34()),
                config.GetSecondarySetting(Strings.StringTable.GetText35())),
            _ => throw new FormatException(Strings.StringTable.GetText57() + raw + Strings.StringTable.GetText3())
        };
    }

    /// <summary>
    /// Builds the input side from the [read] table; it supports one type the secondary does not and
    /// lacks the file and mail types.
    /// </summary>
    public static MessageBridge CreatePrimaryDevice(TomlConfig config)
    {
        // TomlConfig has already rejected a missing or null type entry, so only an empty or
        // unknown type reaches the default arm. Its message quotes raw before lowering: a type
        // written Foo is reported as Foo.
        string raw = config.GetPrimarySetting(Strings.StringTable.GetText14());
        // Every primary device gets SetFilter before it is returned, which the secondary path
        // never does, so the switch result goes into a local first.
        MessageBridge result = raw.ToLowerInvariant() switch
        {
            var type when type == Strings.StringTable.GetText16() => new Reference(
                config.GetPrimarySetting(Strings.StringTable.GetText23()),
                config.GetPrimarySetting(Strings.StringTable.GetText24()),
                config.GetPrimarySetting(Strings.StringTable.GetText25()),
                config.GetPrimarySetting(Strings.StringTable.GetText26()),
                config.GetPrimarySetting(Strings.StringTable.GetText59()),
                config.GetPrimarySetting(Strings.StringTable.GetText27()),
                config.GetPrimarySetting(Strings.StringTable.GetText28()),
                ResolveValue(config.GetPrimaryEnvValue(Strings.StringTable.GetText29()), config.GetPrimarySetting(Strings.StringTable.GetText30()), Strings.StringTable.GetText30()),
                ResolveValue(config.GetPrimaryEnvValue(Strings.StringTable.GetText31()), config.GetPrimarySetting(Strings.StringTable.GetText32()), Strings.StringTable.GetText32()),
                config.GetPrimaryList(Strings.StringTable.GetText33()),
                config.GetPrimaryList(Strings.StringTable.GetText60()),
                config.GetPrimarySetting(Strings.StringTable.GetText34()),
                config.GetPrimarySetting(Strings.StringTable.GetText35()),
                config.GetPrimarySetting(Strings.StringTable.GetText36()),
                config.GetPrimarySetting(Strings.StringTable.GetText37()),
                config.GetPrimarySetting(Strings.StringTable.GetText38()),
                ResolveValue(config.GetPrimaryEnvValue(Strings.StringTable.GetText39()), config.GetPrimarySetting(Strings.StringTable.GetText40()), Strings.StringTable.GetText40()),
                config.GetPrimarySetting(Strings.StringTable.GetText41())),
            var type when type == Strings.StringTable.GetText17() => new MQTTReference(
                config.GetPrimarySetting(Strings.StringTable.GetText23()),
                config.GetPrimarySetting(Strings.StringTable.GetText24()),
                config.GetPrimarySetting(Strings.StringTable.GetText25()),
                config.GetPrimarySetting(Strings.StringTable.GetText28()),
                ResolveValue(config.GetPrimaryEnvValue(Strings.StringTable.GetText29()), config.GetPrimarySetting(Strings.StringTable.GetText30()), Strings.StringTable.GetText30()),
                config.GetPrimarySetting(Strings.StringTable.GetText43()),
                config.GetPrimarySetting(Strings.StringTable.GetText42()),
                config.GetPrimarySetting(Strings.StringTable.GetText44()),
                config.GetPrimarySetting(Strings.StringTable.GetText45()),
                null,
                config.GetPrimarySetting(Strings.StringTable.GetText47()),
                config.GetPrimaryList(Strings.StringTable.GetText61()),
                config.GetPrimarySetting(Strings.StringTable.GetText34()),
                config.GetPrimarySetting(Strings.StringTable.GetText35())),
            var type when type == Strings.StringTable.GetText18() => new InfluxDBReference(
                config.GetPrimarySetting(Strings.StringTable.GetText23()),
                config.GetPrimarySetting(Strings.StringTable.GetText24()),
                config.GetPrimarySetting(Strings.StringTable.GetText48()),
                config.GetPrimarySetting(Strings.StringTable.GetText27()),
                config.GetPrimarySetting(Strings.StringTable.GetText49()),
                config.GetPrimarySetting(Strings.StringTable.GetText59()),
                config.GetPrimaryList(Strings.StringTable.GetText62())),
            var type when type == Strings.StringTable.GetText58() => new PersistentGreaterAlert(
                config.GetPrimarySetting(Strings.StringTable.GetText63()),
                config.GetPrimarySetting(Strings.StringTable.GetText23()),
                config.GetPrimarySetting(Strings.StringTable.GetText64()),
                config.GetPrimarySetting(Strings.StringTable.GetText65()),
                config.GetPrimaryList(Strings.StringTable.GetText66())),
            var type when type == Strings.StringTable.GetText19() => new OpcUaClientBridge(
                config.GetPrimarySetting(Strings.StringTable.GetText50()),
                config.GetPrimarySetting(Strings.StringTable.GetText43()),
                config.GetPrimarySetting(Strings.StringTable.GetText51()),
                config.GetPrimarySetting(Strings.StringTable.GetText52()),
                config.GetPrimarySetting(Strings.StringTable.GetText28()),
                ResolveValue(config.GetPrimaryEnvValue(Strings.StringTable.GetText29()), config.GetPrimarySetting(Strings.StringTable.GetText30()), Strings.StringTable.GetText30()),
                config.GetPrimarySetting(Strings.StringTable.GetText35()),
                config.GetPrimarySetting(Strings.StringTable.GetText53()),
                config.GetPrimarySetting(Strings.StringTable.GetText54()),
                config.GetPrimarySetting(Strings.StringTable.GetText47()),
                config.GetPrimarySetting(Strings.StringTable.GetText67()),
                config.GetPrimarySetting(Strings.StringTable.GetText68()),
                config.GetPrimarySetting(Strings.StringTable.GetText65()),
                config.GetPrimaryList(Strings.StringTable.GetText69())),
            _ => throw new FormatException(Strings.StringTable.GetText70() + raw + Strings.StringTable.GetText3())
        };
        // SetFilter gets the whole config and runs after construction. A FormatException here
        // reaches BridgeWorker while _primary is still unassigned.
        result.SetFilter(config);
        return result;
    }

    /// <summary>
    /// Chooses between an environment variable named in the config and an inline value for the same
    /// setting; key appears only in messages. Never returns null. With both set it throws; with
    /// only the variable it returns the variable's value; with only the inline value it returns
    /// that value after a warning; with neither it returns the empty string. Example: variable set
    /// to s3 with an empty inline value gives s3.
    /// </summary>
    private static string? ResolveValue(string? envValue, string configValue, string key)
    {
        // envValue is null only when the variable-name setting is blank; an unset named variable
        // has already thrown inside GetEnvValue.
        if (envValue != null)
        {
            if (configValue.Length > 0)
            {
                // Setting both a variable name and an inline value is rejected rather than letting
                // one of them win silently.
                throw new FormatException(Strings.StringTable.GetText71() + key + Strings.StringTable.GetText72());
            }
            return envValue;
        }
        if (configValue.Length > 0)
        {
            // The inline value is still used, but each device build logs a warning that includes
            // the key.
            Log2.LogWarning(Strings.StringTable.GetText73() + key + Strings.StringTable.GetText74());
        }
        // When neither source is set, this returns an empty string, so the device receives empty
        // text rather than null.
        return configValue;
    }

    /// <summary>
    /// Used by BridgeWorker for both devices. Any exception from StopAsync is caught and dropped,
    /// so a failure stopping the primary does not prevent the secondary from being disposed after
    /// it.
    /// </summary>
    public static async Task DisposeDeviceAsync(MessageBridge device)
    {
        try
        {
            await device.StopAsync();
        }
        catch
        {
            // failures while closing are ignored
        }
    }

}

namespace App;

/// <summary>
/// Creates the configured <see cref="IMessageHandler"/> from the config:
/// the transformer.js-backed <see cref="ScriptFilter"/> when
/// <c>[read] input-path</c> is set, otherwise <see cref="AcceptAllFilter"/>.
/// </summary>
internal static class TransportFactory
{
    /// <summary>
    /// Builds the configured <see cref="IMessageHandler"/>.
    /// </summary>
    public static IMessageHandler Create(TomlConfig config)
    {
        // [read] input-path = path to transformer.js. Unset → accept every message.
        var inputPath = config.GetPrimarySetting("input-path");
        // A blank or whitespace-only path counts as unset.
        if (string.IsNullOrWhiteSpace(inputPath))
            return new AcceptAllFilter();

        // Construction errors, such as a missing file or no transform function, propagate to the
        // caller.
        return new ScriptFilter(inputPath);
    }
}

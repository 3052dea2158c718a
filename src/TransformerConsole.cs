/*
 * Gives transformer scripts a console object: debug, log, warn and error write their space-joined
 * arguments to the app log at the matching level, tagged [transformer].
 */
using App;
using Strings;

internal sealed class TransformerConsole
{
    public void debug(params object[] args) => Log2.LogDebug("[transformer] " + FormatArgs(args));

    public void log(params object[] args) => Log2.LogInformation("[transformer] " + FormatArgs(args));

    public void warn(params object[] args) => Log2.LogWarning("[transformer] " + FormatArgs(args));

    public void error(params object[] args) => Log2.LogError("[transformer] " + FormatArgs(args));

    /// <summary>
    /// A null argument becomes a fixed table text, and a ToString that returns null becomes empty.
    /// </summary>
    private static string FormatArgs(IEnumerable<object> args) => string.Join(" ", args.Select(a => a is null ? StringTable.GetText336() : a.ToString() ?? string.Empty));
}

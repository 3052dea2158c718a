/*
 * Forwards to Serilog's static Log, passing each message as the argument of one shared template,
 * so braces in message text are never parsed as placeholders.
 */
using Serilog;

namespace App;

internal static class Log2
{
    public static void LogDebug(string message)
    {
        Log.Debug(Strings.StringTable.GetText86(), message);
    }

    public static void LogInformation(string message)
    {
        Log.Information(Strings.StringTable.GetText86(), message);
    }

    public static void LogWarning(string message)
    {
        Log.Warning(Strings.StringTable.GetText86(), message);
    }

    public static void LogError(string message)
    {
        Log.Error(Strings.StringTable.GetText86(), message);
    }
}

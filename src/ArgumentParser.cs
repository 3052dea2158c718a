/*
 * Turns a command-line array into a case-insensitive lookup. Arguments starting with the first
 * prefix lose two characters to form a key, and the next argument becomes its value. Those with
 * the second prefix become null-valued flags, blank ones are skipped, and anything else throws
 * ArgumentException.
 */
namespace App;

internal static class ArgumentParser
{
    public static IReadOnlyDictionary<string, string?> ParseArgs(string[] args)
    {
        var lookup = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (string.IsNullOrWhiteSpace(arg))
            {
                continue;
            }
            if (arg.StartsWith(Strings.StringTable.GetText0(), StringComparison.Ordinal))
            {
                var key = arg[2..];
                string? value = null;
                // The next argument is taken as the value, and skipped by the loop, unless it also
                // starts with the first prefix. A repeated key overwrites the earlier entry.
                if (i + 1 < args.Length && !args[i + 1].StartsWith(Strings.StringTable.GetText0()))
                {
                    value = args[i + 1];
                    i++;
                }
                lookup[key] = value;
            }
            else if (arg.StartsWith(Strings.StringTable.GetText1(), StringComparison.Ordinal) && arg.Length > 1)
            {
                lookup[arg[1..]] = null;
            }
            else
            {
                throw new ArgumentException(Strings.StringTable.GetText2() + arg + Strings.StringTable.GetText3(), Strings.StringTable.GetText4());
            }
        }
        return lookup;
    }
}

/*
 * Tests of the command line. RunMainAsync calls the non-public static Program.Main by reflection,
 * with console output and error redirected into strings, and restores both in finally so later
 * tests print normally. The tests check --version, that bad options exit with code 1 and a reason
 * on standard error, and how ArgumentParser reads keys, flags and values.
 */
using System.Reflection;
using Xunit;

namespace App.Tests;

public class ProgramTests
{
    private static async Task<(int Code, string Out, string Error)> RunMainAsync(params string[] args)
    {
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (oldOut, oldError) = (Console.Out, Console.Error);
        using var output = new StringWriter();
        using var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Main returns Task<int>, which is awaited for the exit code; args is wrapped in an
            // array so it is passed as the single parameter.
            var code = await (Task<int>)main.Invoke(null, [args])!;
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    [Fact]
    public async Task VersionPrintsTheAssemblyVersion()
    {
        var (code, output, _) = await RunMainAsync("--version");
        Assert.Equal(0, code);
        Assert.Equal("1.0.0", output.Trim());
    }

    [Theory]
    [InlineData("Unsupported option 'colour'", "--colour", "red")]
    [InlineData("Invalid log level 'loud'", "--log-level", "loud")]
    [InlineData("Unexpected argument 'extra'", "--config", "c.toml", "extra")]
    public async Task BadCommandLinesPrintWhyAndExitOne(string message, params string[] args)
    {
        var (code, _, error) = await RunMainAsync(args);
        Assert.Equal(1, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public void ArgumentParserReadsKeysFlagsAndValues()
    {
        // Keys are lower-cased and lose their dashes; a key followed by another option maps to
        // null, while the empty string after --log-level is kept as its value, and a lone dash
        // throws ArgumentException.
        var parsed = ArgumentParser.ParseArgs(["--Config", "a.toml", "--version", "--log-level", "", "-v"]);
        Assert.Equal("a.toml", parsed["config"]);
        Assert.Null(parsed["version"]);
        Assert.Equal("", parsed["log-level"]);
        Assert.Null(parsed["v"]);
        Assert.Throws<ArgumentException>(() => ArgumentParser.ParseArgs(["-"]));
    }
}

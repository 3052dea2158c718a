using Jint;
using Jint.Native;

namespace App;

/// <summary>
/// Filters messages using transformer.js — a script file that defines a global
/// <c>transform</c> function, evaluated once at construction. Keeps
/// per-channel lastValue state within this run (reset on restart) and calls
/// <c>transform(current, last)</c> for each message.
/// </summary>
internal sealed class ScriptFilter : IMessageHandler
{
    private readonly Engine _engine;
    /// <summary>
    /// Ordinal keys: channels that differ only in case keep separate last values.
    /// </summary>
    private readonly Dictionary<string, BridgeMessage> _lastValues = new(StringComparer.Ordinal);

    /// <summary>
    /// Loads the JS file named by <c>[read] input-path</c> and requires it to
    /// define a global <c>transform</c> function.
    /// </summary>
    public ScriptFilter(string inputPath)
    {
        if (string.IsNullOrWhiteSpace(inputPath))
            throw new ArgumentException("[process] useCode requires an input-path pointing to a JS/TS file", nameof(inputPath));

        // Unlike the CA path, a relative script path resolves against the current working
        // directory.
        var full = Path.IsPathRooted(inputPath) ? inputPath : Path.GetFullPath(inputPath, Directory.GetCurrentDirectory());
        if (!File.Exists(full)) throw new FileNotFoundException("[process] code input-path not found", full);

        var code = File.ReadAllText(full);

        _engine = new Engine();
        _engine.SetValue("console", new TransformerConsole());
        // Top-level script code runs once here; an exception from it stops construction.
        _engine.Execute(code);

        var transform = _engine.GetValue("transform");
        // Only existence is checked here. A non-function value surfaces later as a per-message
        // error that rejects the message.
        if (transform.IsUndefined() || transform.IsNull()) throw new FormatException("transformer.js must define a global transform function");

        Log2.LogInformation($"[process] code loaded from {full}");
    }

    /// <summary>
    /// Calls <c>transform(current, last)</c> in the loaded script: <c>last</c> is
    /// the last accepted message for the same channel this run (null on first).
    /// Returning undefined or true accepts the message and stores it as the new
    /// last value; returning null or false rejects it. Any other result or a
    /// script error is logged and rejects the message.
    /// </summary>
    public bool Handle(BridgeMessage message)
    {
        var channel = message.Channel;
        // Returns null when the channel has no accepted message yet, and that null is passed to
        // the script as last.
        _lastValues.TryGetValue(channel, out var last);

        try
        {
            var result = _engine.Invoke("transform", message, last);

            if (result.IsUndefined())
            {
                // Only accepted messages become the next last value, so a rejected message never
                // changes what later calls see as last.
                _lastValues[channel] = message;
                return true;
            }
            if (result.IsNull())
                return false;
            if (result.IsBoolean())
            {
                if (result.AsBoolean())
                {
                    _lastValues[channel] = message;
                    return true;
                }

                return false;
            }
            // Thrown inside the try so that the catch below logs it and rejects the message, like
            // a script error.
            throw new FormatException("transform must return undefined, null, or a boolean");
        }
        catch (Exception ex)
        {
            Log2.LogError("[process] code error: " + ex.Message);
            return false;
        }
    }
}

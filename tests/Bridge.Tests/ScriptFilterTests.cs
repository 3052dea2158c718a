/*
 * Tests ScriptFilter, which loads transformer.js and calls its global transform with the current
 * message and the last accepted one.
 */
using Xunit;

namespace App.Tests;

public class ScriptFilterTests
{
    private static ScriptFilter Load(string script)
    {
        var path = Path.Combine(TestSupport.TempDir(), "transformer.js");
        File.WriteAllText(path, script);
        return new ScriptFilter(path);
    }

    [Fact]
    public void TransformResultsDecideAndOnlyAcceptedValuesBecomeLast()
    {
        // undefined and true accept; false and null reject; a thrown error or a non-boolean such
        // as 42 rejects and is logged as a code error.
        var filter = Load("""
            function transform(current, last) {
              const p = current.Payload;
              if (p === 'seen-last') return last !== null && last.Payload === 'keep';
              if (p === 'keep') return undefined;
              if (p === 'yes') return true;
              if (p === 'no') return false;
              if (p === 'null') return null;
              if (p === 'throw') throw new Error('bad value');
              return 42;
            }
            """);
        bool Handle(string payload) => filter.Handle(new BridgeMessage("c", payload, "t"));
        Assert.True(Handle("keep"));
        Assert.False(Handle("no"));
        Assert.False(Handle("null"));
        // no and null were rejected and did not replace keep as last, so the first seen-last is
        // accepted; it then becomes last, so the second one is rejected.
        Assert.True(Handle("seen-last"));
        Assert.False(Handle("seen-last"));
        Assert.True(Handle("yes"));
        TestSupport.ClearLogs();
        Assert.False(Handle("throw"));
        Assert.False(Handle("other"));
        Assert.Equal(2, TestSupport.Logs().Count(l => l.StartsWith("[process] code error:", StringComparison.Ordinal)));
    }
}

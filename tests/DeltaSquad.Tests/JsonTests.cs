/*
 * Tests how tolerant the JSON reading helpers are: which kinds of value each accessor accepts,
 * what it falls back to, and how timestamps are shown. Most cases read one shared fixture. The
 * array test also builds its own root array, and the time test uses inline data.
 */
using System.Text.Json.Nodes;
using DeltaSquad.Controls;
using Xunit;

namespace DeltaSquad.Tests;

public class JsonTests
{
    /// <summary>
    /// Each value sits next to a look-alike: a number and its numeric string, true and the string
    /// "true", the number 1, a fraction, an explicit null, an array and an object. This lets each
    /// test show exactly which kinds an accessor takes.
    /// </summary>
    static readonly JsonObject O = JsonNode.Parse("""
        { "s": "text", "n": 42, "ns": "42", "f": 1.5, "t": true, "ts": "true", "one": 1, "nul": null,
          "arr": [1, 2], "obj": { "k": "v" } }
        """)!.AsObject();

    [Fact]
    public void StrGivesStringsScalarTextAndElseTheFallback()
    {
        Assert.Equal("text", J.Str(O, "s"));
        Assert.Equal("42", J.Str(O, "n"));
        Assert.Equal("fb", J.Str(O, "missing", "fb"));
        Assert.Equal("fb", J.Str(O, "nul", "fb"));
        Assert.Equal("fb", J.Str(O, "arr", "fb"));
        Assert.Equal("fb", J.Str(null, "s", "fb"));
    }

    [Fact]
    public void NumReadsNumbersAndNumericStringsOnly()
    {
        Assert.Equal(42, J.Num(O, "n"));
        Assert.Equal(42, J.Num(O, "ns"));
        // Numeric strings count, but the fraction 1.5 is expected to fall back to -1 rather than
        // be truncated to 1.
        Assert.Equal(-1, J.Num(O, "f", -1));
        Assert.Equal(-1, J.Num(O, "s", -1));
        Assert.Equal(-1, J.Num(O, "missing", -1));
    }

    [Fact]
    public void BoolCountsOnlyARealBoolean()
    {
        Assert.True(J.Bool(O, "t"));
        Assert.False(J.Bool(O, "ts"));
        Assert.False(J.Bool(O, "one"));
        Assert.False(J.Bool(O, "missing"));
    }

    [Fact]
    public void ArrReturnsAnArrayNodeAsItIsAndElseTheKeysArray()
    {
        var root = new JsonArray(1, 2, 3);
        Assert.Same(root, J.Arr(root));
        Assert.Same(root, J.Arr(root, "ignored"));
        Assert.Equal(2, J.Arr(O, "arr").Count);
        Assert.Empty(J.Arr(O, "obj"));
        Assert.Empty(J.Arr(null));
    }

    [Fact]
    public void ObjReturnsTheObjectOrAnEmptyOne()
    {
        Assert.Equal("v", J.Str(J.Obj(O, "obj"), "k"));
        Assert.Empty(J.Obj(O, "arr"));
        Assert.Empty(J.Obj(O, "missing"));
    }

    [Theory]
    [InlineData("2025-01-01T12:34:56", "2025-01-01 12:34")]
    [InlineData("2025-01-01", "2025-01-01")]
    [InlineData("", "—")]
    [InlineData(null, "—")]
    public void FmtTimeShowsDateAndMinutes(string? iso, string shown) => Assert.Equal(shown, J.FmtTime(iso));
}

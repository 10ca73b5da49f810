/*
 * The reading rules that every job's replies go through: booleans, numbers, rows and strings read
 * from loosely shaped JSON with fallbacks.
 */
using System.Text.Json.Nodes;

namespace Fendator.Tests;

public class JsonExtensionsTests
{
    [Fact]
    public void GetBoolTakesTrueInAnyCaseButNotOne()
    {
        // A JSON true or the string "true" in any letter case counts; the number 1, the word "yes"
        // and an absent key all read as false.
        var node = JsonNode.Parse("""{"a": true, "b": "TRUE", "c": 1, "d": "yes"}""");
        Assert.True(node.GetBool("a"));
        Assert.True(node.GetBool("b"));
        Assert.False(node.GetBool("c"));
        Assert.False(node.GetBool("d"));
        Assert.False(node.GetBool("missing"));
    }

    [Fact]
    public void GetNumberReadsNumericStringsAndFallsBack()
    {
        // A quoted number parses like a bare one, and text that is no number or an absent key
        // yields the second argument.
        var node = JsonNode.Parse("""{"price": "150", "speed": 3.8, "bad": "abc"}""");
        Assert.Equal(150, node.GetNumber("price"));
        Assert.Equal(3.8, node.GetNumber("speed"));
        Assert.Equal(7, node.GetNumber("bad", 7));
        Assert.Equal(double.PositiveInfinity, node.GetNumber("missing", double.PositiveInfinity));
    }

    [Fact]
    public void RowsOfANonArrayIsEmptyAndGetStringOfAMissingNodeFallsBack()
    {
        // Rows gives an empty list for a non-array value or a null node, so callers can loop over
        // it without checks.
        Assert.Empty(JsonNode.Parse("""{"items": 1}""").Rows());
        Assert.Empty(((JsonNode?)null).Rows());
        Assert.Equal(2, JsonNode.Parse("[1, 2]").Rows().Count);
        Assert.Equal("尚未登录账号", ((JsonNode?)null).GetString("nickname", "尚未登录账号"));
        // With no fallback given, a missing key reads as an empty string.
        Assert.Equal("", JsonNode.Parse("{}").GetString("id"));
    }
}

/*
 * Checks that JoinCode.Decode reverses Encode, trims surrounding whitespace and drops the trailing
 * slash of the server URL. It also checks that Decode returns null for a missing, malformed or
 * incomplete code instead of throwing.
 */
using RENDAREN.Core;
using RENDAREN.Server.Protocol;
using Xunit;

namespace RENDAREN.Core.Tests;

public class JoinCodeTests
{
    [Fact]
    public void Decode_reads_what_the_server_encoded()
    {
        var code = JoinCode.Encode("https://anchor.example:8443/", "AB:CD", "t0k/en+");
        Assert.Equal(("https://anchor.example:8443", "AB:CD", "t0k/en+"), JoinCode.Decode("  " + code + "\n"));
        // SavedServerConnection reads the server out of the code in the same form, without the
        // trailing slash.
        Assert.Equal("https://anchor.example:8443", new SavedServerConnection("1", code).Server);
    }

    /// <summary>
    /// Null input and each of the three malformed codes give null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("cpsj2.eyJzIjoiYSIsImYiOiJiIiwidCI6ImMifQ")]
    [InlineData("cpsj1.!!!")]
    [InlineData("cpsj1.bm90IGpzb24")]
    public void Decode_refuses_garbled_codes(string? text) => Assert.Null(JoinCode.Decode(text));

    [Fact]
    public void Decode_refuses_a_code_without_server_or_token()
    {
        // An empty server or an empty token makes the decoded code unusable, so Decode answers
        // null.
        Assert.Null(JoinCode.Decode(JoinCode.Encode("", "f", "t")));
        Assert.Null(JoinCode.Decode(JoinCode.Encode("https://a", "f", "")));
    }
}

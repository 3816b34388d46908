using PelleRia.Services;
using Xunit;

namespace PelleRia.Tests;

public class DomainParserTests
{
    /// <summary>
    /// Scheme, user info, port, path, query, letter case, surrounding spaces and a trailing dot are
    /// all dropped. A non-ASCII label comes back in its xn-- form.
    /// </summary>
    [Theory]
    [InlineData("https://user@Example.COM:8080/path/page?q=1", "example.com")]
    [InlineData("someone@example.com", "example.com")]
    [InlineData("  WWW.Example.com.  ", "www.example.com")]
    [InlineData("bücher.example", "xn--bcher-kva.example")]
    public void TryParse_reduces_what_a_person_pastes_to_the_bare_host(string input, string expected)
    {
        Assert.True(DomainParser.TryParse(input, out var host, out var error));
        Assert.Equal(expected, host);
        Assert.Equal("", error);
    }

    /// <summary>
    /// On failure the host comes back empty, not null, and each kind of rejection has its own
    /// message. A single-label name like localhost counts as invalid.
    /// </summary>
    [Theory]
    [InlineData("   ", "Please type a domain name")]
    [InlineData("192.0.2.10", "looks like an IP address")]
    [InlineData("localhost", "doesn't look like a valid domain name")]
    [InlineData("-bad-.example", "doesn't look like a valid domain name")]
    public void TryParse_rejects_with_its_own_message(string input, string message)
    {
        Assert.False(DomainParser.TryParse(input, out var host, out var error));
        Assert.Equal("", host);
        Assert.Contains(message, error);
    }

    /// <summary>
    /// WithParents lists the host first and stops at the apex, so a two-part suffix like co.uk is
    /// never offered as a parent.
    /// </summary>
    [Fact]
    public void GuessApex_and_WithParents_stop_at_a_multi_part_country_suffix()
    {
        Assert.Equal("example.co.uk", DomainParser.GuessApex("a.b.example.co.uk"));
        Assert.Equal("example.com", DomainParser.GuessApex("www.example.com"));
        Assert.Equal("example.com", DomainParser.GuessApex("example.com"));
        Assert.Equal(new[] { "a.example.co.uk", "example.co.uk" }, DomainParser.WithParents("a.example.co.uk"));
        Assert.Equal(new[] { "a.b.example.com", "b.example.com", "example.com" }, DomainParser.WithParents("a.b.example.com"));
    }
}

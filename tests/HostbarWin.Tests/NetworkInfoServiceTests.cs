/*
 * Tests NetworkInfoService against a local public-IP server and the machine's real interfaces.
 * xUnit creates a new instance for each test, so every test gets a fresh server and service, both
 * disposed afterwards.
 */
using System.Net;

namespace HostbarWin.Tests;

public sealed class NetworkInfoServiceTests : IDisposable
{
    // The public-IP service that App.config names for the tests.
    private readonly LocalHttpServer _publicIPv4Service = new(18081);
    private readonly NetworkInfoService _service = new();

    public void Dispose()
    {
        _service.Dispose();
        _publicIPv4Service.Dispose();
    }

    /// <summary>
    /// The HTML case gives null because the body does not parse as an address.
    /// </summary>
    [Theory]
    [InlineData("198.51.100.4\r\n", "198.51.100.4")]
    [InlineData("2001:db8::1", null)]
    [InlineData("<html>rate limited</html>", null)]
    public async Task FetchPublicIPv4_ReturnsTheTrimmedIPv4AnswerOrNull(string body, string? expected)
    {
        _publicIPv4Service.Body = body;
        Assert.Equal(expected, await _service.FetchPublicIPv4Async(CancellationToken.None));
    }

    [Fact]
    public async Task FetchPublicIPv4_ThrowsOnAnHttpError()
    {
        // A 500 makes EnsureSuccessStatusCode throw before the body is read.
        _publicIPv4Service.Status = HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<HttpRequestException>(() => _service.FetchPublicIPv4Async(CancellationToken.None));
    }

    /// <summary>
    /// On a machine with no matching interfaces, the lists are empty and Assert.All passes without
    /// checking anything.
    /// </summary>
    [Fact]
    public void LocalAddresses_AreIPv4_WithoutLoopbackOrTailscale()
    {
        var tailscale = NetworkInfoService.GetTailscaleAddresses();
        // The second octet must be 64–127: 6[4-9] covers 64–69, [7-9]\d covers 70–99, 1[01]\d
        // covers 100–119, and 12[0-7] covers 120–127.
        Assert.All(tailscale, address => Assert.Matches(@"^(100\.(6[4-9]|[7-9]\d|1[01]\d|12[0-7])\.|fd7a:115c:a1e0:)", address));
        Assert.All(NetworkInfoService.GetLocalAddresses(), local =>
        {
            Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, IPAddress.Parse(local.Address).AddressFamily);
            Assert.False(IPAddress.IsLoopback(IPAddress.Parse(local.Address)));
            Assert.DoesNotContain(local.Address, tailscale);
        });
    }
}

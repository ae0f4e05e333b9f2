/*
 * Reads the machine's addresses and asks an HTTP service for its public IPv4 address. Both static
 * getters walk the unicast addresses of interfaces that are up, re-queried on each call. They
 * share IsTailscale, so a Tailscale address appears in the Tailscale list and never in the local
 * list. FetchPublicIPv4Async is the only member that uses the instance's HttpClient, which lives
 * until Dispose.
 */
using System.Configuration;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HostbarWin;

internal sealed record InterfaceAddress(string Name, string Address);

internal sealed record NetworkSnapshot(
    string? PublicIPv4,
    IReadOnlyList<string> TailscaleAddresses,
    IReadOnlyList<InterfaceAddress> LocalAddresses,
    DateTimeOffset? LastUpdated,
    string? LastError);

/// <summary>Reads this machine's addresses and asks the public-IP service (App.config) for the public IPv4.</summary>
internal sealed class NetworkInfoService : IDisposable
{
    /// <summary>
    /// Read once per process when the type is first used, so a change to App.config only takes
    /// effect after a restart.
    /// </summary>
    private static readonly string? PublicIPv4Url = ConfigurationManager.AppSettings["PublicIPv4Url"];

    /// <summary>
    /// If no answer arrives within 15 seconds, GetAsync throws TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>Addresses in Tailscale's ranges (100.64.0.0/10, fd7a:115c:a1e0::/48) on interfaces that are up.</summary>
    internal static IReadOnlyList<string> GetTailscaleAddresses()
    {
        return UpAddresses()
            .Where(entry => IsTailscale(entry.Address))
            .Select(entry => entry.Address.ToString())
            .ToList();
    }

    /// <summary>IPv4 addresses of interfaces that are up and not loopback, Tailscale's left out.</summary>
    internal static IReadOnlyList<InterfaceAddress> GetLocalAddresses()
    {
        return UpAddresses()
            .Where(entry => entry.Interface.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && entry.Address.AddressFamily == AddressFamily.InterNetwork
                            && !IsTailscale(entry.Address))
            .Select(entry => new InterfaceAddress(entry.Interface.Name, entry.Address.ToString()))
            .ToList();
    }

    /// <summary>The public IPv4 address, or null when the service answers something else. Throws on network failure.</summary>
    internal async Task<string?> FetchPublicIPv4Async(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(PublicIPv4Url, cancellationToken);
        // Any non-2xx status throws HttpRequestException here, so only a success body is ever
        // parsed.
        response.EnsureSuccessStatusCode();
        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        return IPAddress.TryParse(body, out var address) && address.AddressFamily == AddressFamily.InterNetwork
            ? body
            : null;
    }

    private static IEnumerable<(NetworkInterface Interface, IPAddress Address)> UpAddresses()
    {
        // The enumerable is lazy, so every pass over it queries the interfaces again.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
            .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses
                .Select(unicast => (networkInterface, unicast.Address)));
    }

    private static bool IsTailscale(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return address.AddressFamily == AddressFamily.InterNetwork
            ? bytes[0] == 100 && (bytes[1] & 0xC0) == 64
            : bytes.Length == 16 && bytes[0] == 0xFD && bytes[1] == 0x7A && bytes[2] == 0x11
              && bytes[3] == 0x5C && bytes[4] == 0xA1 && bytes[5] == 0xE0;
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}

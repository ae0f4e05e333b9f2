/*
 * Reads the JSON update manifest and compares dotted version strings. Parse deserializes into
 * UpdateManifest and rejects anything without a top-level version. The Windows properties pick the
 * windows entry's version, falling back to the top-level one, and take the download URL only from
 * the windows entry. IsNewer compares numeric parts from left to right.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HostbarWin;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("windows")]
    public PlatformEntry? Windows { get; set; }

    /// <summary>
    /// A blank windows version falls back: {"version":"2.0","windows":{"version":""}} gives "2.0".
    /// </summary>
    [JsonIgnore]
    public string? WindowsVersion =>
        string.IsNullOrWhiteSpace(Windows?.Version) ? Version : Windows!.Version;

    /// <summary>
    /// The top-level url is never used as a fallback; without a windows url this is null.
    /// </summary>
    [JsonIgnore]
    public string? WindowsUrl =>
        string.IsNullOrWhiteSpace(Windows?.Url) ? null : Windows!.Url;
}

public sealed class PlatformEntry
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

public static class UpdateCheck
{
    public const string ManifestUrl = "https://vendor.example/hostbar/appcast.json";
    public const string DownloadPageUrl = "https://vendor.example/hostbar/";

    public static UpdateManifest? Parse(string json)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
            // The JSON literal null deserializes to a null manifest, which yields null here, as
            // does a blank version.
            return string.IsNullOrWhiteSpace(manifest?.Version) ? null : manifest;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only when a is strictly greater than b. A missing or non-numeric part counts as
    /// 0, so "1.10" is newer than "1.9", "1.2" equals "1.2.0", and "2-beta" reads as 0.
    /// </summary>
    public static bool IsNewer(string a, string b)
    {
        var aParts = a.Split('.');
        var bParts = b.Split('.');

        for (var i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
        {
            var aa = i < aParts.Length && int.TryParse(aParts[i], out var ai) ? ai : 0;
            var bb = i < bParts.Length && int.TryParse(bParts[i], out var bi) ? bi : 0;
            if (aa != bb)
            {
                return aa > bb;
            }
        }

        return false;
    }
}

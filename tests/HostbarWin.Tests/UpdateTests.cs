/*
 * Tests UpdateCheck's manifest parsing and version comparison, plus SelfUpdate's download checks
 * and its wait for a process to exit. The manifest comes from a LocalHttpServer on port 18082.
 * Download tests swap in BytesHandler for the network, so no request leaves the process and the
 * requests can be counted.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;

namespace HostbarWin.Tests;

public sealed class UpdateTests
{
    [Fact]
    public async Task Manifest_FetchedAndParsed_TheWindowsEntryWinsOverTheTopLevelVersion()
    {
        using var server = new LocalHttpServer(18082)
        {
            Body = """{"version":"1.0.0","notes":"Faster.","windows":{"version":"2.1","url":"https://downloads.example/h.zip"}}""",
        };
        using var http = new HttpClient();

        // The "windows" entry's 2.1 replaces the top-level 1.0.0, and the notes come from the top
        // level.
        var manifest = UpdateCheck.Parse(await SelfUpdate.FetchManifestAsync(http, server.Url))!;

        Assert.Equal("2.1", manifest.WindowsVersion);
        Assert.Equal("https://downloads.example/h.zip", manifest.WindowsUrl);
        Assert.Equal("Faster.", manifest.Notes);
    }

    [Fact]
    public void Manifest_WithoutAWindowsUrl_OrVersion_OrValidJson()
    {
        // The top-level version is used, but the top-level url is not taken as the Windows URL.
        var topLevelOnly = UpdateCheck.Parse("""{"version":"3.0","url":"https://downloads.example/h.zip"}""")!;
        Assert.Equal("3.0", topLevelOnly.WindowsVersion);
        Assert.Null(topLevelOnly.WindowsUrl);
        // A manifest without a version and text that is not JSON both give null rather than
        // throwing.
        Assert.Null(UpdateCheck.Parse("""{"notes":"no version"}"""));
        Assert.Null(UpdateCheck.Parse("<html>"));
    }

    /// <summary>
    /// Parts compare as numbers: 10 &gt; 9, so "1.10" is newer than "1.9" even though it sorts
    /// lower as a string. "1.2" is not newer than "1.2.0".
    /// </summary>
    [Theory]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.10", "1.9", true)]
    public void IsNewer_ComparesNumberByNumber(string a, string b, bool expected)
    {
        Assert.Equal(expected, UpdateCheck.IsNewer(a, b));
    }

    [Theory]
    [InlineData("http://downloads.example/h.zip")]
    [InlineData("https://vendor.example/h.zip")]
    [InlineData("not a url")]
    public async Task Download_IsRefusedOutsideHttpsOnTheDownloadHost(string url)
    {
        var handler = new BytesHandler(Array.Empty<byte>());
        var exception = await Assert.ThrowsAsync<UpdateException>(
            () => SelfUpdate.DownloadAndVerifyAsync(new HttpClient(handler), url, "HostbarWin.exe"));
        Assert.Contains("not an https URL on downloads.example", exception.Message);
        // A count of zero shows that the URL was refused before any request was sent.
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task Download_OverTheSizeCap_IsRefused()
    {
        // Only 16 bytes exist, but the declared Content-Length is one over the cap, so the refusal
        // comes from the header.
        var handler = new BytesHandler(new byte[16], SelfUpdate.MaxDownloadBytes + 1);
        var exception = await Assert.ThrowsAsync<UpdateException>(() => SelfUpdate.DownloadAndVerifyAsync(
            new HttpClient(handler), "https://downloads.example/h.zip", "HostbarWin.exe"));
        Assert.Contains("implausibly large", exception.Message);
    }

    [Fact]
    public async Task Download_OfAnArchiveWithoutTheExe_FailsAndLeavesNoStagingFolder()
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open());
            writer.Write("no exe here");
        }

        var exception = await Assert.ThrowsAsync<UpdateException>(() => SelfUpdate.DownloadAndVerifyAsync(
            new HttpClient(new BytesHandler(zip.ToArray())), "https://downloads.example/h.zip", "HostbarWin.exe"));

        Assert.Equal("The update archive did not contain HostbarWin.exe.", exception.Message);
        // The staging folder is named after the temp path and this process's id; it must be gone
        // after the failure.
        var staging = Path.Combine(Path.GetTempPath(), "HostbarWin-update-" + Process.GetCurrentProcess().Id);
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public void FinishPendingUpdate_ReturnsOnceTheWaitedForProcessHasExited()
    {
        // The sleep process lives about one second, so the call below has to block until it exits.
        using var old = Process.Start("sleep", "1")!;
        SelfUpdate.FinishPendingUpdate(new[] { SelfUpdate.WaitForPidSwitch, old.Id.ToString() });
        Assert.True(old.HasExited);
    }

    /// <summary>Answers every request with the same bytes, and the Content-Length given.</summary>
    private sealed class BytesHandler(byte[] bytes, long? contentLength = null) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every send, refused or not.
        /// </summary>
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            var content = new ByteArrayContent(bytes);
            // A given contentLength replaces the real length in the header.
            content.Headers.ContentLength = contentLength ?? bytes.Length;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }
}

// SelfUpdate.cs -- download, verify and swap in a new build of the app.
//
// An `appcast.json` manifest points at a zip of this app. The flow is: fetch the
// manifest -> download the zip -> extract it to a temp folder -> verify the
// Authenticode signature of the extracted exe -> copy it next to the running
// exe as <name>.exe.new -> rename-swap (running exe -> .old, .new -> exe) ->
// spawn the new exe -> exit.
//
// A Windows exe cannot replace ITSELF while it is running, but it CAN be
// renamed, and a running exe can both be renamed and spawn a replacement; the
// `.old` copy is deleted on the next launch (see FinishPendingUpdate). The child
// is started with --wait-for-pid so it waits for us to fully exit.
//
// Before anything is swapped in, we call WinVerifyTrust against the new exe and
// then pull the signing cert to confirm the signer's CN and the issuer, so a
// tampered, unsigned, or wrongly-signed file is reported rather than run.
//
// Pure: no WinForms UI. Callers own the HttpClient and decide what to do with
// test mode and confirmation.

using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace HostbarWin;

public static class SelfUpdate
{
    /// <summary>The signer CN the update's signing certificate must carry.</summary>
    public const string ExpectedSignerCommonName = "Fabrikam Holdings Inc";

    /// <summary>The issuing CA chains to the Azure Trusted Signing "Public Trust" roots.</summary>
    public const string ExpectedIssuerPrefix = "Microsoft ID Verified";

    /// <summary>
    /// The only host the update zip may be downloaded from. The check is
    /// exact-match on the host name; the Authenticode check still has the last
    /// word on whatever actually gets executed.
    /// </summary>
    public const string AllowedDownloadHost = "downloads.example";

    /// <summary>Upper bound on a plausible update, compared against Content-Length before any data is read.</summary>
    public const long MaxDownloadBytes = 300L << 20; // 300 MB

    /// <summary>First argument of a relaunched instance; it waits for this pid to exit before opening a window.</summary>
    public const string WaitForPidSwitch = "--wait-for-pid";

    private const string OldSuffix = ".old";
    private const string NewSuffix = ".new";

    /// <summary>Full path to the exe actually running.</summary>
    public static string? InstalledExePath => Environment.ProcessPath;

    /// <summary>A dev run has host.dll right beside host.exe; never replace those.</summary>
    public static bool IsDevelopmentBuild(string installedExe)
    {
        // A .dll beside the exe with the same stem (host.exe next to host.dll) marks a dev run.
        return File.Exists(Path.ChangeExtension(installedExe, ".dll"));
    }

    /// <summary>GET the manifest text. Throws on any network failure.</summary>
    public static async Task<string> FetchManifestAsync(
        HttpClient http,
        string manifestUrl,
        CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);

        // Never serve this out of a proxy or HttpClient's connection-level cache: a
        // stale manifest announces yesterday's version and the updater goes quiet.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        request.Headers.Pragma.ParseAdd("no-cache");

        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Download the update zip, unpack it to a staging folder, and verify the
    /// signed exe inside it. Returns the verified exe's full path; the caller
    /// then swaps it in with <see cref="SwapAndRelaunch"/>. No temp or partial
    /// content is left behind on failure. Throws <see cref="UpdateException"/>
    /// with a user-readable message on any failure.
    /// </summary>
    public static async Task<string> DownloadAndVerifyAsync(
        HttpClient http,
        string zipUrl,
        string exeFileName,
        CancellationToken ct = default)
    {
        // A manifest-supplied URL must not be able to redirect the updater at an
        // arbitrary host. The Authenticode check still has the last word on what
        // gets run; this just refuses to even download from elsewhere.
        if (!Uri.TryCreate(zipUrl, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, AllowedDownloadHost, StringComparison.OrdinalIgnoreCase))
        {
            // The host is compared case-insensitively but exactly, so subdomains and look-alike
            // hosts are refused along with plain http.
            throw new UpdateException(
                $"The update location is not an https URL on {AllowedDownloadHost}.");
        }

        // For "host.exe" and pid 4242 this is "<temp>\host-update-4242". Including the pid keeps
        // two instances from sharing one folder.
        string workDir = Path.Combine(Path.GetTempPath(), StagingDirName(exeFileName, Environment.ProcessId));
        try
        {
            // A folder with the same name can only be left over from an earlier process that had
            // the same pid, so it is cleared first.
            if (Directory.Exists(workDir))
            {
                Directory.Delete(workDir, true);
            }

            Directory.CreateDirectory(workDir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException("Could not create a temporary folder for the update.", e);
        }

        try
        {
            return await DownloadIntoAsync(http, uri, workDir, exeFileName, ct);
        }
        catch
        {
            TryDeleteDirectory(workDir);
            throw;
        }
    }

    private static async Task<string> DownloadIntoAsync(
        HttpClient http,
        Uri uri,
        string workDir,
        string exeFileName,
        CancellationToken ct)
    {
        string zipPath = Path.Combine(workDir, "update.zip");
        try
        {
            using HttpResponseMessage response = await http.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // A null ContentLength skips this early check. The running total below still enforces
            // the cap.
            if (response.Content.Headers.ContentLength is long length && length > MaxDownloadBytes)
            {
                throw new UpdateException("The update is implausibly large; refusing to download it.");
            }

            using Stream body = await response.Content.ReadAsStreamAsync(ct);
            using FileStream file = File.Create(zipPath);
            var buffer = new byte[64 << 10];
            long total = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                total += read;
                // This count covers a missing or understated Content-Length. Writing stops once
                // more than 314,572,800 bytes (300 << 20) have actually arrived.
                if (total > MaxDownloadBytes)
                {
                    throw new UpdateException(
                        "The update is implausibly large; refusing to download it.");
                }

                await file.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            throw new UpdateException("Could not download the update.", e);
        }

        // The zip FileStream and response were disposed when the try block above ended, so the zip
        // is closed before ExtractToDirectory opens it.
        string unpackDir = Path.Combine(workDir, "unpacked");
        string[] found;
        try
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, unpackDir);
            // The exe may sit in any subfolder of the zip, but its file name must match exactly.
            found = Directory.GetFiles(unpackDir, exeFileName, SearchOption.AllDirectories);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new UpdateException("The update archive could not be unpacked.", e);
        }

        // Zero matches means no exe to install, and several leave it ambiguous which one to run.
        // Either way the update is refused.
        if (found.Length != 1)
        {
            throw new UpdateException("The update archive did not contain " + exeFileName + ".");
        }

        string candidate = found[0];

        // Always verify before anything is swapped or run.
        VerifyAuthenticode(candidate);

        return candidate;
    }

    private static string StagingDirName(string exeFileName, int pid)
    {
        string stem = Path.GetFileNameWithoutExtension(exeFileName);
        return $"{stem}-update-{pid}";
    }

    /// <summary>
    /// WinVerifyTrust(WINTRUST_ACTION_GENERIC_VERIFY_V2) against the file, then
    /// checks the leaf cert's Subject CN is exactly
    /// <see cref="ExpectedSignerCommonName"/> and its Issuer starts with
    /// <see cref="ExpectedIssuerPrefix"/>. Throws
    /// <see cref="UpdateException"/> describing the mismatch.
    /// </summary>
    public static void VerifyAuthenticode(string exePath)
    {
        int trustResult = WinVerifyTrustFile(exePath);
        // Any nonzero result is a failure and is shown as 8 hex digits, for example 0x800B0100.
        if (trustResult != 0)
        {
            throw new UpdateException(
                $"The update's code signature is invalid (WinVerifyTrust 0x{trustResult:X8}).");
        }

        string signer;
        string issuer;
        try
        {
            // CreateFromSignedFile returns the leaf signing certificate. SimpleName reads the CN
            // of the subject and of the issuer.
            using var leaf = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(exePath));
            signer = leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            issuer = leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
                                  or IOException or ArgumentException)
        {
            throw new UpdateException("The update's signing certificate could not be read.", e);
        }

        if (!string.Equals(signer, ExpectedSignerCommonName, StringComparison.Ordinal))
        {
            throw new UpdateException(
                $"The update was not signed by Northwind Apps (signer: \"{signer}\").");
        }

        // The issuer needs only a case-sensitive prefix match, while the signer above must match
        // exactly.
        if (!issuer.StartsWith(ExpectedIssuerPrefix, StringComparison.Ordinal))
        {
            throw new UpdateException(
                $"The update's certificate was not issued by Azure Trusted Signing (issuer: \"{issuer}\").");
        }
    }

    /// <summary>
    /// Swap the verified exe in and relaunch. The caller must have already
    /// verified <paramref name="verifiedExe"/> with <see cref="VerifyAuthenticode"/>.
    /// The child is started with <see cref="WaitForPidSwitch"/> and this
    /// process's pid, so it does not show UI until we have exited. Call BEFORE
    /// the app exits; if anything fails here the caller still owns the process.
    /// </summary>
    public static void SwapAndRelaunch(
        string verifiedExe,
        string installedExe,
        IEnumerable<string>? relaunchArgs = null)
    {
        // The suffixes are appended to the full file name, so host.exe becomes host.exe.old and
        // host.exe.new.
        string oldPath = installedExe + OldSuffix;
        string newPath = installedExe + NewSuffix;

        // Clear a leftover .old from a previous update first. In the normal
        // flow the new process's own startup deletes it, but when the user ran
        // the updated exe by hand that cleanup may never run between runs.
        if (File.Exists(oldPath) && !TryDelete(oldPath))
        {
            throw new UpdateException("A previous update is still finishing. Try again in a moment.");
        }

        try
        {
            File.Copy(verifiedExe, newPath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(
                "Could not write to " + Path.GetDirectoryName(installedExe)
                + ". Move the app to a folder you can write to, or download the update manually.", e);
        }

        // The .new copy in the install folder holds the exact bytes that will be launched, so the
        // signature is checked again on it and not only on the staging copy.
        try
        {
            // Re-verify the copy, not the extraction temp path -- it's the
            // exact bytes that will be launched.
            VerifyAuthenticode(newPath);
        }
        catch (UpdateException)
        {
            // Removing the rejected copy keeps an unverified .new from lingering beside the app.
            TryDelete(newPath);
            throw;
        }

        // Running exe -> .old (renaming a loaded exe is allowed in Windows).
        try
        {
            // The running exe is moved aside first, because its name must be free before .new can
            // take it. At this point the installed exe is untouched, so removing .new is the whole
            // rollback.
            File.Move(installedExe, oldPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryDelete(newPath);
            throw new UpdateException("Could not replace the running app.", e);
        }

        try
        {
            // If this move fails, the old build is renamed back below so the next launch still
            // finds an exe under the original name.
            File.Move(newPath, installedExe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Put the old build back so the next launch still works.
            TryDelete(newPath);
            try
            {
                File.Move(oldPath, installedExe);
            }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException)
            {
                throw new UpdateException(
                    "Could not install the update, and restoring the previous version failed too. " +
                    $"The app is at {oldPath}; rename it back to {Path.GetFileName(installedExe)}.", e2);
            }

            throw new UpdateException("Could not install the update; the previous version was kept.", e);
        }

        // The swap is already done here, so a failed start leaves the new build installed, and the
        // next manual launch runs it.
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(installedExe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installedExe) ?? string.Empty,
            };
            // The pid follows the switch directly, so FinishPendingUpdate finds it at args[i + 1].
            // ArgumentList quotes each entry separately.
            info.ArgumentList.Add(WaitForPidSwitch);
            info.ArgumentList.Add(Environment.ProcessId.ToString());
            if (relaunchArgs is not null)
            {
                foreach (string a in relaunchArgs)
                {
                    info.ArgumentList.Add(a);
                }
            }

            System.Diagnostics.Process.Start(info);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                  or InvalidOperationException)
        {
            throw new UpdateException("The update was installed but could not be started. Launch the app again.", e);
        }
    }

    /// <summary>
    /// Called at startup. If we were relaunched by an update (--wait-for-pid),
    /// wait for the old process to exit, then delete the leftover .old and any
    /// staging folders. Without this the .old copy would linger until some
    /// unrelated later run.
    /// </summary>
    public static void FinishPendingUpdate(string[] args)
    {
        // The i + 1 bound guarantees a value after the switch, so a switch in the last position is
        // ignored. The first valid pair ends the loop.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] != WaitForPidSwitch || !int.TryParse(args[i + 1], out int pid))
            {
                continue;
            }

            try
            {
                // ArgumentException means no process has that pid. Either way the cleanup below
                // still runs.
                using var old = System.Diagnostics.Process.GetProcessById(pid);
                // The wait is capped at 30 seconds and does not throw on timeout, so startup
                // continues even if the old process is still alive.
                old.WaitForExit(30_000);
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
            catch (InvalidOperationException)
            {
            }

            break;
        }

        // The cleanup below runs on every startup, whether or not the switch was present.
        string? installedExe = InstalledExePath;
        if (installedExe is null)
        {
            return;
        }

        try
        {
            // StagingDirName is stem-update-<pid>; pass pid 0 then trim the "0".
            string prefix = StagingDirName(Path.GetFileName(installedExe), 0).TrimEnd('0');
            foreach (string dir in Directory.GetDirectories(Path.GetTempPath(), prefix + "*"))
            {
                TryDeleteDirectory(dir);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        string oldPath = installedExe + OldSuffix;
        if (!File.Exists(oldPath))
        {
            return;
        }

        // The exited process can keep the file locked briefly. Ten tries 300 ms apart give it
        // about 3 seconds, then the .old is left for SwapAndRelaunch to clear.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (TryDelete(oldPath))
            {
                return;
            }

            Thread.Sleep(300);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // ---- WinVerifyTrust P/Invoke ----

    private static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private static int WinVerifyTrustFile(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the block is freshly allocated and holds no earlier
            // strings to free.
            Marshal.StructureToPtr(fileInfo, filePtr, fDeleteOld: false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePtr,
                dwStateAction = WTD_STATEACTION_VERIFY,

                // No revocation check, and URL retrieval from cache only, so
                // verification does not go out to the network.
                dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL,
            };

            int hr = WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data);

            // CLOSE releases the state handle that the VERIFY call wrote into data.hWVTStateData,
            // so it must reuse the same struct. Its own result is ignored, and hr keeps the verify
            // outcome.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data);

            return hr;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
            // made, so it must run before FreeHGlobal releases the block that holds the pointer.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// "in Guid" passes the GUID by reference, matching the pointer the native function expects.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        in Guid pgActionID,
        ref WINTRUST_DATA pWVTData);

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    // WTD_REVOCATION_CHECK_NONE (0x10): no revocation check.
    // WTD_CACHE_ONLY_URL_RETRIEVAL (0x1000): URL retrieval from cache only.
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    /// <summary>
    /// Field order and widths must match the native struct exactly, because cbStruct is taken from
    /// Marshal.SizeOf and tells wintrust which layout it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// The path is marshalled as a pointer to a UTF-16 string, as the native field expects.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}

/*
 * Runs a notification-area icon that shows the start of the hostname as rendered text, with a
 * right-click menu rebuilt from the latest network snapshot each time it opens. Network refreshes
 * are queued by a five-minute thread-pool timer, address changes, system resume and the menu. Each
 * queued refresh cancels the previous one, and only the newest may write _lastSnapshot under
 * _stateLock. Update checks run on UI timers thirty seconds after start and then daily, or from
 * the menu; they fetch a manifest, compare versions and can download and swap the executable. Two
 * settings are stored under the current user's registry hive, and Dispose unhooks events and
 * cancels pending work.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HostbarWin;

/// <summary>
/// Subscribes to static system events in its constructor, so an instance stays referenced and keeps
/// receiving them until Dispose unsubscribes.
/// </summary>
internal sealed class TrayApp : IDisposable
{
    private const string AboutUrl = "https://vendor.example/hostbar";
    private const string ExeFileName = "HostbarWin.exe";

    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Used for manifest fetches; when the 15-second timeout elapses it surfaces as
    /// TaskCanceledException, which CheckForUpdatesAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Kept separate so a download may run up to ten minutes while the manifest fetch still gives
    /// up quickly.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    private readonly string _hostname;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _menu;
    private readonly System.Windows.Forms.Timer _firstCheckTimer;
    private readonly System.Windows.Forms.Timer _dailyCheckTimer;
    /// <summary>
    /// Set for the whole of CheckForUpdatesAsync, including the offer dialog and download, so a
    /// timer tick or click arriving meanwhile returns at once.
    /// </summary>
    private bool _checkingForUpdates;
    /// <summary>
    /// Read under _stateLock by the refresh code so that no refresh starts or publishes after
    /// Dispose has begun.
    /// </summary>
    private bool _disposed;

    internal TrayApp(string hostname)
    {
        _hostname = hostname;

        _menu = new ContextMenuStrip();
        _menu.Opening += OnMenuOpening;

        // The tooltip is cut to 63 characters, so a 70-character hostname shows only its first 63.
        _trayIcon = new NotifyIcon
        {
            Icon = RenderTextIcon(hostname),
            Text = hostname.Length <= 63 ? hostname : hostname.Substring(0, 63),
            ContextMenuStrip = _menu,
            Visible = true
        };

        // Fires once after 30,000 ms and stops itself in its Tick handler; the daily timer covers
        // every later check.
        _firstCheckTimer = new System.Windows.Forms.Timer { Interval = (int)FirstCheckDelay.TotalMilliseconds };
        _firstCheckTimer.Tick += async (_, _) =>
        {
            _firstCheckTimer.Stop();
            await CheckForUpdatesAsync(interactive: false);
        };
        // 24 hours is 86,400,000 ms, which still fits the int Interval.
        _dailyCheckTimer = new System.Windows.Forms.Timer { Interval = (int)CheckInterval.TotalMilliseconds };
        _dailyCheckTimer.Tick += async (_, _) => await CheckForUpdatesAsync(interactive: false);
        _firstCheckTimer.Start();
        _dailyCheckTimer.Start();

        // These static events hold a reference to this instance until Dispose removes the
        // handlers.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // First fires after RefreshInterval and then every RefreshInterval, on a thread-pool
        // thread, which is one reason QueueRefresh takes the lock.
        _refreshTimer = new System.Threading.Timer(_ => QueueRefresh(TimeSpan.Zero), null, RefreshInterval, RefreshInterval);
        // Starts an immediate refresh so the menu has addresses soon after launch instead of
        // waiting five minutes.
        QueueRefresh(TimeSpan.Zero);
    }

    /// <summary>
    /// The menu is rebuilt on every opening, so it shows the current snapshot and the current
    /// registry settings.
    /// </summary>
    private void OnMenuOpening(object? sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        RebuildContextMenu();
    }

    // --- Context menu ---

    private void RebuildContextMenu()
    {
        // Only the reference is copied under the lock; refreshes replace the whole record instead
        // of changing it, so the rest of the method reads one consistent snapshot without holding
        // the lock.
        NetworkSnapshot snapshot;
        lock (_stateLock)
        {
            snapshot = _lastSnapshot;
        }

        // The previous items and their click handlers are removed before the whole list is built
        // again.
        _menu.Items.Clear();

        _menu.Items.Add(CreateCopyItem("Hostname: " + _hostname, _hostname));

        // Public IP
        var publicIp = snapshot.PublicIPv4;
        // A missing public address gives a disabled placeholder rather than a copy item.
        if (publicIp is not null)
        {
            _menu.Items.Add(CreateCopyItem("Public IP: " + publicIp, publicIp));
        }
        else
        {
            _menu.Items.Add(new ToolStripMenuItem("Public IP unavailable") { Enabled = false });
        }

        // Tailscale
        if (snapshot.TailscaleAddresses.Count == 0)
        {
            // An empty list gives one disabled line; otherwise each address gets its own copy
            // item.
            _menu.Items.Add(new ToolStripMenuItem("Tailscale: Not connected") { Enabled = false });
        }
        else
        {
            foreach (var address in snapshot.TailscaleAddresses)
            {
                _menu.Items.Add(CreateCopyItem("Tailscale: " + address, address));
            }
        }

        // Local interface addresses (optional)
        if (ShowLocalAddresses)
        {
            // ShowLocalAddresses reads the registry on each access, so a toggle takes effect at
            // the next opening.
            foreach (var local in snapshot.LocalAddresses)
            {
                _menu.Items.Add(CreateCopyItem(local.Name + ": " + local.Address, local.Address));
            }
        }

        _menu.Items.Add(new ToolStripSeparator());

        // Status line
        if (snapshot.LastUpdated is { } updated)
        {
            // A success time takes priority; a failed refresh keeps the earlier LastUpdated, so
            // the error text appears only while no refresh has ever succeeded.
            _menu.Items.Add(new ToolStripMenuItem($"Updated {updated.LocalDateTime:t}") { Enabled = false });
        }
        else if (snapshot.LastError is { } error)
        {
            _menu.Items.Add(new ToolStripMenuItem(error) { Enabled = false });
        }

        // Refresh Now
        var refreshItem = new ToolStripMenuItem("Refresh Now");
        // The result is not shown in the open menu; it appears the next time the menu is opened
        // and rebuilt.
        refreshItem.Click += (_, _) => QueueRefresh(TimeSpan.Zero);
        _menu.Items.Add(refreshItem);

        _menu.Items.Add(new ToolStripSeparator());

        // Launch at startup
        var startupItem = new ToolStripMenuItem("Launch at startup")
        {
            Checked = IsLaunchAtStartupEnabled(),
            CheckOnClick = false
        };
        // CheckOnClick is off because ToggleLaunchAtStartup sets the check mark from the registry
        // after writing, not from the click.
        startupItem.Click += (_, _) => ToggleLaunchAtStartup(startupItem);
        _menu.Items.Add(startupItem);

        // Show local IP addresses
        var showLocalItem = new ToolStripMenuItem("Show local IP addresses")
        {
            Checked = ShowLocalAddresses,
            CheckOnClick = false
        };
        // Writes the flipped value to the registry; a write failure is reported in a dialog and
        // the setting keeps its old value.
        showLocalItem.Click += (_, _) => ShowLocalAddresses = !ShowLocalAddresses;
        _menu.Items.Add(showLocalItem);

        _menu.Items.Add(new ToolStripSeparator());

        // Check for Updates
        var updateItem = new ToolStripMenuItem("Check for Updates…");
        // Interactive mode shows dialogs for failures and for being up to date, which the timer
        // checks stay silent about.
        updateItem.Click += async (_, _) => await CheckForUpdatesAsync(interactive: true);
        _menu.Items.Add(updateItem);

        // About Hostbar
        var aboutItem = new ToolStripMenuItem($"About Hostbar {CurrentVersion}");
        aboutItem.Click += (_, _) => OpenAbout();
        _menu.Items.Add(aboutItem);

        // Exit
        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += (_, _) => Application.Exit();
        _menu.Items.Add(exitItem);
    }

    private static ToolStripMenuItem CreateCopyItem(string title, string value)
    {
        var item = new ToolStripMenuItem(title);
        item.Click += (_, _) => Clipboard.SetText(value);
        return item;
    }

    private static void OpenAbout()
    {
        MessageBox.Show(
            $"Hostbar {CurrentVersion}\n\nYour hostname, always in sight.\n\n© 2026 Example Vendor\nhttps://vendor.example/hostbar",
            "About Hostbar",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    // --- Settings: ShowLocalAddresses (HKCU\Software\Hostbar\ShowLocalAddresses) ---

    private const string SettingsKeyPath = @"Software\Hostbar";
    private const string ShowLocalAddressesValueName = "ShowLocalAddresses";

    /// <summary>
    /// Defaults to true when the key or value is absent or the registry cannot be read; the setter
    /// reports write failures in a dialog instead of throwing.
    /// </summary>
    private static bool ShowLocalAddresses
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath);
                // Only an int (DWORD) value counts; a value stored as the string "0" is not an int
                // and therefore reads as true.
                return key?.GetValue(ShowLocalAddressesValueName) is int value ? value != 0 : true;
            }
            catch (Exception exception) when (
                exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
                return true;
            }
        }
        set
        {
            try
            {
                // CreateSubKey creates the key when needed; a null result is turned into an
                // IOException so the single catch below handles it.
                using var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath, true)
                    ?? throw new IOException("The Hostbar settings key could not be opened.");
                key.SetValue(ShowLocalAddressesValueName, value ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception exception) when (
                exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
                ShowMessage("Could not change Show local IP addresses", exception.Message);
            }
        }
    }

    // --- Launch at startup (HKCU\Software\Microsoft\Windows\CurrentVersion\Run) ---

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Hostbar";

    /// <summary>
    /// Returns true only when the Run value, with quote characters trimmed, names this process's
    /// own path; an entry pointing at another copy counts as disabled.
    /// </summary>
    private static bool IsLaunchAtStartupEnabled()
    {
        var exePath = Environment.ProcessPath;
        if (exePath is null)
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            var value = key?.GetValue(RunValueName) as string;
            // Trim removes the quotes that ToggleLaunchAtStartup writes, so the stored
            // "\"C:\Apps\HostbarWin.exe\"" compares equal to C:\Apps\HostbarWin.exe, ignoring
            // case.
            return value is not null &&
                   string.Equals(value.Trim('"'), exePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Flips the setting based on the registry rather than the item's check mark, then shows the
    /// real result.
    /// </summary>
    private static void ToggleLaunchAtStartup(ToolStripMenuItem item)
    {
        // If Run holds a different path, this counts as disabled, so the click writes this
        // process's path over it.
        var enabled = !IsLaunchAtStartupEnabled();

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true)
                ?? throw new IOException("The Run key could not be opened.");

            if (enabled)
            {
                var exePath = Environment.ProcessPath
                    ?? throw new IOException("The path of the running executable is unknown.");
                // The path is quoted so that a path containing spaces is read as one command.
                key.SetValue(RunValueName, $"\"{exePath}\"");
            }
            else
            {
                // Deleting a value that is already absent is not treated as an error.
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            ShowMessage("Could not change Launch at startup", exception.Message);
        }

        // Read back after the write, so the check mark matches the registry even when the write
        // failed.
        item.Checked = IsLaunchAtStartupEnabled();
    }

    // --- Network refresh ---

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Address changes often arrive in bursts; each new one cancels the pending delay, so a burst
    /// yields one refresh about a second after its last event.
    /// </summary>
    private static readonly TimeSpan NetworkChangeDelay = TimeSpan.FromSeconds(1);

    private readonly NetworkInfoService _networkInfoService = new();
    private readonly object _stateLock = new();
    private readonly System.Threading.Timer _refreshTimer;
    /// <summary>
    /// Before the first refresh the menu shows both addresses as unavailable and, with LastUpdated
    /// and LastError null, no status line.
    /// </summary>
    private NetworkSnapshot _lastSnapshot = new(null, Array.Empty<string>(), Array.Empty<InterfaceAddress>(), null, null);
    /// <summary>
    /// Belongs to the newest queued refresh; a finishing refresh compares its own source with this
    /// reference to learn whether it is still current.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;

    private void OnNetworkAddressChanged(object? sender, EventArgs eventArgs)
    {
        QueueRefresh(NetworkChangeDelay);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs eventArgs)
    {
        // Refresh after the system resumes, since interfaces and routes may have changed.
        if (eventArgs.Mode == PowerModes.Resume)
        {
            QueueRefresh(TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Called from the UI thread, a thread-pool timer and system event threads, so the swap of
    /// cancellation sources happens under _stateLock.
    /// </summary>
    private void QueueRefresh(TimeSpan delay)
    {
        CancellationTokenSource cancellation;
        lock (_stateLock)
        {
            if (_disposed)
            {
                return;
            }

            // Only the latest queued refresh can publish its result.
            _refreshCancellation?.Cancel();
            _refreshCancellation?.Dispose();
            // This reference is the one a finishing refresh compares against before publishing.
            _refreshCancellation = new CancellationTokenSource();
            cancellation = _refreshCancellation;
        }

        // The task is not awaited; RefreshAfterDelayAsync handles its own failures and records
        // them in the snapshot.
        _ = RefreshAfterDelayAsync(delay, cancellation);
    }

    /// <summary>
    /// Waits, reads the Tailscale and local addresses, fetches the public address, then publishes a
    /// new snapshot only if this refresh is still the newest and the object is not disposed.
    /// </summary>
    private async Task RefreshAfterDelayAsync(TimeSpan delay, CancellationTokenSource cancellation)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                // With a zero delay no wait happens, so the address queries run on the caller's
                // thread up to the first await.
                await Task.Delay(delay, cancellation.Token);
            }

            var tailscale = NetworkInfoService.GetTailscaleAddresses();
            var local = NetworkInfoService.GetLocalAddresses();
            var publicIp = await _networkInfoService.FetchPublicIPv4Async(cancellation.Token);
            lock (_stateLock)
            {
                // A refresh superseded after its fetch finished still discards its result here.
                if (_disposed || cancellation != _refreshCancellation)
                {
                    return;
                }

                // A success clears any earlier error message.
                _lastSnapshot = new NetworkSnapshot(
                    publicIp,
                    tailscale,
                    local,
                    DateTimeOffset.Now,
                    null);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer refresh superseded this one.
        }
        catch (Exception exception)
        {
            // Reached for any failure except this refresh's own cancellation. PublicIPv4 and
            // LastUpdated stay as before, the Tailscale and local lists are queried again, and the
            // message is stored.
            lock (_stateLock)
            {
                if (_disposed || cancellation != _refreshCancellation)
                {
                    return;
                }

                // Keep the last successful Public IP, Tailscale and local addresses.
                _lastSnapshot = _lastSnapshot with
                {
                    TailscaleAddresses = NetworkInfoService.GetTailscaleAddresses(),
                    LocalAddresses = NetworkInfoService.GetLocalAddresses(),
                    LastError = exception.Message
                };
            }
        }
    }

    /// <summary>
    /// Drops build metadata after a plus sign: "1.4.2+abc123" becomes "1.4.2", and a version
    /// without one is returned unchanged.
    /// </summary>
    private static string CurrentVersion
    {
        get
        {
            var informational = Application.ProductVersion;
            var plusIndex = informational.IndexOf('+');
            return plusIndex < 0 ? informational : informational[..plusIndex];
        }
    }

    /// <summary>
    /// Fetches and parses the manifest, compares its Windows version with CurrentVersion and offers
    /// an update when it is newer; only interactive calls report failures or the up-to-date state.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool interactive)
    {
        // A second check while one runs returns without any message, even when started from the
        // menu.
        if (_checkingForUpdates)
        {
            return;
        }

        _checkingForUpdates = true;
        try
        {
            UpdateManifest? manifest;
            try
            {
                // Network failures and the HttpClient timeout are caught below; other exception
                // types are not caught here.
                var json = await SelfUpdate.FetchManifestAsync(Http, UpdateCheck.ManifestUrl);
                manifest = UpdateCheck.Parse(json);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException)
            {
                if (interactive)
                {
                    ShowMessage("Could not check for updates", exception.Message);
                }
                return;
            }

            // Parse gives null for malformed JSON or a manifest without a top-level version.
            if (manifest is null)
            {
                if (interactive)
                {
                    ShowMessage("Could not check for updates", "The update manifest could not be read.");
                }
                return;
            }

            var latest = manifest.WindowsVersion;
            var url = manifest.WindowsUrl;
            // The version may fall back to the top-level one, but the URL comes only from the
            // windows entry, so a manifest without that URL counts as up to date.
            if (latest is null || url is null || !UpdateCheck.IsNewer(latest, CurrentVersion))
            {
                if (interactive)
                {
                    ShowMessage("Hostbar is up to date", $"Version {CurrentVersion} is the latest.");
                }
                return;
            }

            // Awaited inside the try, so _checkingForUpdates stays set while the dialog is open
            // and the download runs.
            await OfferUpdateAsync(latest, url, manifest.Notes);
        }
        finally
        {
            // Cleared on every exit path, including the early returns and exceptions.
            _checkingForUpdates = false;
        }
    }

    /// <summary>
    /// Asks the user, then downloads, swaps the executable and exits; builds without an installed
    /// path, or treated as development builds, get the download page instead.
    /// </summary>
    private async Task OfferUpdateAsync(string version, string url, string? notes)
    {
        var installedExe = SelfUpdate.InstalledExePath;
        // The message dialog is modal, so the page opens only after it is closed.
        if (installedExe is null || SelfUpdate.IsDevelopmentBuild(installedExe))
        {
            ShowMessage(
                $"Hostbar {version} is available",
                "Automatic updates apply to release builds only. Opening the download page.");
            // UseShellExecute lets the URL open in the default browser instead of being started as
            // an executable.
            Process.Start(new ProcessStartInfo(UpdateCheck.DownloadPageUrl) { UseShellExecute = true });
            return;
        }

        var text = $"You have {CurrentVersion}.";
        if (!string.IsNullOrWhiteSpace(notes))
        {
            text += $"\n\n{notes}";
        }

        // Both buttons close the dialog; the clicked button is what ShowDialog returns.
        var installButton = new TaskDialogButton("Install and Relaunch", true, true);
        var laterButton = new TaskDialogButton("Later", true, true);
        var page = new TaskDialogPage
        {
            Caption = RunValueName,
            Heading = $"Hostbar {version} is available",
            Text = text,
            Icon = TaskDialogIcon.Information,
            Buttons = { installButton, laterButton },
            DefaultButton = installButton
        };

        // Any result other than the install button, such as Later, ends without downloading.
        if (TaskDialog.ShowDialog(page) != installButton)
        {
            return;
        }

        try
        {
            // The archive from DownloadAndVerifyAsync is passed to SwapAndRelaunch together with
            // the installed executable path.
            var zip = await SelfUpdate.DownloadAndVerifyAsync(DownloadHttp, url, ExeFileName);
            SelfUpdate.SwapAndRelaunch(zip, installedExe, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowMessage("Update failed", exception.Message);
            return;
        }

        // Exits only if both update steps returned without throwing; after a failure the app keeps
        // running.
        Application.Exit();
    }

    /// <summary>
    /// Shows a modal dialog with an OK button and returns once it is closed, using RunValueName as
    /// the caption.
    /// </summary>
    private static void ShowMessage(string heading, string text)
    {
        var page = new TaskDialogPage
        {
            Caption = RunValueName,
            Heading = heading,
            Text = text,
            Buttons = { TaskDialogButton.OK }
        };
        TaskDialog.ShowDialog(page);
    }

    /// <summary>
    /// Frees the icon handle that Bitmap.GetHicon creates in RenderTextIcon.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    // --- Rendered icon ---

    private static Icon RenderTextIcon(string hostname)
    {
        // Only four characters fit the icon, so "workstation-01" is drawn as "work".
        var text = hostname.Length > 4 ? hostname.Substring(0, 4) : hostname;

        const int size = 32;

        using var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);

        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // A nearly opaque dark square fills the whole 32-pixel bitmap behind the white text.
        using var brush = new SolidBrush(Color.FromArgb(220, 30, 30, 30));
        graphics.FillRectangle(brush, 0, 0, size, size);

        using var font = FitFont(graphics, text, size);
        using var textBrush = new SolidBrush(Color.White);
        var textSize = graphics.MeasureString(text, font);
        // Centers the text; for example, a measured width of 26 gives an x offset of (32 - 26) / 2
        // = 3.
        var textX = (size - textSize.Width) / 2f;
        var textY = (size - textSize.Height) / 2f;
        graphics.DrawString(text, font, textBrush, textX, textY);

        // Icon.FromHandle does not take ownership of the handle, so the clone keeps its own copy
        // and the raw handle is destroyed in the finally block.
        var hIcon = bitmap.GetHicon();
        try
        {
            using var tempIcon = Icon.FromHandle(hIcon);
            return (Icon)tempIcon.Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Starts at 12-pixel bold Segoe UI and shrinks by half a pixel until the text fits within
    /// maxSize - 2 in both directions. At 5 pixels it stops and returns that font even if it does
    /// not fit; the caller owns and disposes it.
    /// </summary>
    private static Font FitFont(Graphics graphics, string text, int maxSize)
    {
        float size = 12f;
        var font = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
        // The loop ends without measuring the last size: failing at 5.5 creates a 5-pixel font,
        // and the loop condition then stops.
        while (size > 5f)
        {
            var measured = graphics.MeasureString(text, font);
            if (measured.Width <= maxSize - 2 && measured.Height <= maxSize - 2)
            {
                break;
            }

            size -= 0.5f;
            font.Dispose();
            font = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
        }

        return font;
    }

    /// <summary>
    /// Marks disposal first, then unhooks events and stops the refresh timer. It cancels the
    /// pending refresh under the lock so an in-flight refresh sees _disposed or a changed source
    /// and does not publish. A second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _refreshTimer.Dispose();
        lock (_stateLock)
        {
            _refreshCancellation?.Cancel();
            _refreshCancellation?.Dispose();
            _refreshCancellation = null;
        }

        _firstCheckTimer.Dispose();
        _dailyCheckTimer.Dispose();

        // Hidden before disposal so the icon leaves the notification area at once.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _menu.Dispose();
        _networkInfoService.Dispose();
    }
}

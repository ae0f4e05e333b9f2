/*
 * Drives a real TrayApp on the test thread. Tests read its private _trayIcon, _menu and
 * _lastSnapshot fields by reflection, open the menu so it rebuilds, click items, and pump messages
 * in WaitFor so refreshes can finish. Because parallel runs are off for the assembly, the classes
 * that bind port 18081 never run at once, and the clipboard and HKCU keys are never touched by two
 * tests together.
 */
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HostbarWin.Tests;

public sealed class TrayAppTests : IDisposable
{
    private const string Hostname = "hostbar-test";

    // The public-IP service that App.config names for the tests.
    private readonly LocalHttpServer _publicIPv4Service = new(18081) { Body = " 203.0.113.9\n" };

    /// <summary>
    /// Deleting the stored value makes each test start with the app's default, under which the
    /// first click on "Show local IP addresses" writes 0.
    /// </summary>
    public TrayAppTests()
    {
        using var settings = Registry.CurrentUser.CreateSubKey(@"Software\Hostbar");
        settings.DeleteValue("ShowLocalAddresses", throwOnMissingValue: false);
    }

    public void Dispose()
    {
        _publicIPv4Service.Dispose();
    }

    [Fact]
    public void Menu_ShowsTheHostnameAndAddressesAndStatus_AndAClickCopies()
    {
        using var app = new TrayApp(Hostname);
        var icon = (NotifyIcon)Field(app, "_trayIcon");
        Assert.Equal(Hostname, icon.Text);
        Assert.Equal(32, icon.Icon.Width);
        // Waits for the first refresh to finish before reading the menu.
        WaitForSnapshot(app, snapshot => snapshot.LastUpdated is not null);

        var menu = OpenMenu(app);
        var expected = new List<string> { "Hostname: " + Hostname, "Public IP: 203.0.113.9" };
        var tailscale = NetworkInfoService.GetTailscaleAddresses();
        // Without a Tailscale address, a single "Not connected" line is expected; otherwise there
        // is one line per address.
        expected.AddRange(tailscale.Count == 0
            ? new[] { "Tailscale: Not connected" }
            : tailscale.Select(address => "Tailscale: " + address));
        expected.AddRange(NetworkInfoService.GetLocalAddresses().Select(local => local.Name + ": " + local.Address));
        var texts = Texts(menu);
        // The expected lines must open the menu in this order.
        Assert.Equal(expected, texts.Take(expected.Count));
        // Skips the one item that follows the address lines.
        Assert.StartsWith("Updated ", texts[expected.Count + 1]);

        Click(menu, "Hostname: " + Hostname);
        Assert.Equal(Hostname, Clipboard.GetText());
        Click(menu, "Public IP: 203.0.113.9");
        Assert.Equal("203.0.113.9", Clipboard.GetText());
    }

    [Fact]
    public void Refresh_ShowsTheErrorUntilAGoodOne_PublishesOnlyTheNewest_AndKeepsTheAddressesOnFailure()
    {
        // Starts with a 503 so that the first refresh fails.
        _publicIPv4Service.Status = HttpStatusCode.ServiceUnavailable;
        using var app = new TrayApp(Hostname);
        var failed = WaitForSnapshot(app, snapshot => snapshot.LastError is not null);
        var texts = Texts(OpenMenu(app));
        // Checks both the fixed unavailable line and the error text itself.
        Assert.Contains("Public IP unavailable", texts);
        Assert.Contains(failed.LastError, texts);

        // A slow refresh, then a newer one: only the newer one publishes.
        _publicIPv4Service.Status = HttpStatusCode.OK;
        _publicIPv4Service.Body = "203.0.113.1";
        _publicIPv4Service.Delay = TimeSpan.FromSeconds(1);
        // Recording the count lets the wait below know when the slow request has arrived and
        // captured its body of 203.0.113.1.
        var requests = _publicIPv4Service.Requests;
        Click(OpenMenu(app), "Refresh Now");
        WaitFor(() => _publicIPv4Service.Requests > requests);
        _publicIPv4Service.Body = "203.0.113.2";
        _publicIPv4Service.Delay = TimeSpan.Zero;
        Click(OpenMenu(app), "Refresh Now");
        WaitForSnapshot(app, snapshot => snapshot.LastUpdated is not null);
        // The slow answer, delayed by 1 s, is written within 1.5 s. Pumping until then gives a
        // stale result the chance to publish over 203.0.113.2.
        var slowOneDone = DateTime.UtcNow.AddSeconds(1.5);
        WaitFor(() => DateTime.UtcNow > slowOneDone); // pumps messages, so a stale result could publish
        Assert.Contains("Public IP: 203.0.113.2", Texts(OpenMenu(app)));

        _publicIPv4Service.Status = HttpStatusCode.ServiceUnavailable;
        Click(OpenMenu(app), "Refresh Now");
        var kept = WaitForSnapshot(app, snapshot => snapshot.LastError is not null);
        // The failed refresh keeps the previous public IP instead of clearing it.
        Assert.Equal("203.0.113.2", kept.PublicIPv4);
        Assert.Contains("Public IP: 203.0.113.2", Texts(OpenMenu(app)));
    }

    [Fact]
    public void Toggles_AreWrittenToHkcuAndReadBack()
    {
        using var app = new TrayApp(Hostname);
        WaitForSnapshot(app, snapshot => snapshot.LastUpdated is not null);
        var local = NetworkInfoService.GetLocalAddresses().Select(address => address.Name + ": " + address.Address).ToList();

        Click(OpenMenu(app), "Launch at startup");
        // The Run value must be a quoted string.
        Assert.Matches("^\".+\"$", (string?)RunValue());
        Assert.True(Item(OpenMenu(app), "Launch at startup").Checked);
        Click(OpenMenu(app), "Launch at startup");
        Assert.Null(RunValue());
        Assert.False(Item(OpenMenu(app), "Launch at startup").Checked);

        Click(OpenMenu(app), "Show local IP addresses");
        // A registry DWORD reads back as an int, here 0.
        Assert.Equal(0, Registry.GetValue(@"HKEY_CURRENT_USER\Software\Hostbar", "ShowLocalAddresses", null));
        var menu = OpenMenu(app);
        Assert.False(Item(menu, "Show local IP addresses").Checked);
        // With the toggle off, none of the local address lines appear.
        Assert.Empty(Texts(menu).Intersect(local));
        Click(menu, "Show local IP addresses");
        Assert.Equal(1, Registry.GetValue(@"HKEY_CURRENT_USER\Software\Hostbar", "ShowLocalAddresses", null));
        Assert.True(Item(OpenMenu(app), "Show local IP addresses").Checked);
    }

    [Fact]
    public void AboutOpensTheAboutBox_AndExitEndsTheMessageLoop()
    {
        using var app = new TrayApp(Hostname);
        var menu = OpenMenu(app);
        // Anything after '+' in the product version is dropped before matching the menu text.
        Assert.Contains("About Hostbar " + Application.ProductVersion.Split('+')[0], Texts(menu));
        var aboutBoxes = new List<string>();
        // Every 500 ms this records the title of each open form and closes it, which ends the
        // About box's modal loop.
        using var closer = new System.Windows.Forms.Timer { Interval = 500 };
        closer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                aboutBoxes.Add(form.Text);
                form.Close();
            }
        };
        // Fires once, 100 ms into Application.Run, so the clicks happen inside the running loop.
        using var user = new System.Windows.Forms.Timer { Interval = 100 };
        user.Tick += (_, _) =>
        {
            user.Stop();
            Click(menu, Texts(menu).Single(text => text.StartsWith("About Hostbar "))); // returns once closed
            Click(menu, "Exit");
        };
        closer.Start();
        user.Start();

        // Returns once Exit has ended the loop.
        Application.Run();
        // Exactly one form was ever open, and it was titled "About Hostbar".
        Assert.Equal(new[] { "About Hostbar" }, aboutBoxes);
    }

    private static object? RunValue() =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "Hostbar", null);

    private static object Field(TrayApp app, string name) =>
        typeof(TrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app);

    /// <summary>
    /// Re-reads _lastSnapshot on each poll and returns the first one that satisfies done.
    /// </summary>
    private static NetworkSnapshot WaitForSnapshot(TrayApp app, Func<NetworkSnapshot, bool> done)
    {
        NetworkSnapshot snapshot = null!;
        WaitFor(() => done(snapshot = (NetworkSnapshot)Field(app, "_lastSnapshot")));
        return snapshot;
    }

    private static void WaitFor(Func<bool> done)
    {
        // After 20 seconds the Assert fails the test.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out.");
            Application.DoEvents(); // the refresh goes on on this thread's message loop
            Thread.Sleep(50);
        }
    }

    // Opening the menu rebuilds it, as a right-click on the icon does.
    private static ContextMenuStrip OpenMenu(TrayApp app)
    {
        var menu = (ContextMenuStrip)Field(app, "_menu");
        menu.Show(Point.Empty);
        // Closed straight away; the rebuilt items stay in Items for Texts, Item and Click.
        menu.Close();
        return menu;
    }

    private static List<string> Texts(ContextMenuStrip menu) =>
        menu.Items.Cast<ToolStripItem>().Select(item => item.Text).ToList();

    /// <summary>
    /// Single throws when no item or several items have the text, so a duplicate text fails the
    /// test.
    /// </summary>
    private static ToolStripMenuItem Item(ContextMenuStrip menu, string text) =>
        menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);

    private static void Click(ContextMenuStrip menu, string text) => Item(menu, text).PerformClick();
}

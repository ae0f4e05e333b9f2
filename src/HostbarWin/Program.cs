/*
 * Finishes any pending self-update, then runs a formless message loop for a TrayApp named after
 * the host.
 */
using System.Net;
using System.Windows.Forms;

namespace HostbarWin;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        SelfUpdate.FinishPendingUpdate(args);

        Application.EnableVisualStyles();

        using var trayApp = new TrayApp(Dns.GetHostName());
        Application.Run();
    }
}

/*
 * Starts the settings window, or with --tray the tray icon, for one service instance and lets only
 * one copy run per instance. The optional --instance argument picks the mutex name, the service
 * name, the config set and the window title, and falls back to the defaults when it is absent.
 * Holding the mutex for the program's lifetime makes a second launch for the same instance return
 * at once.
 */
using System.Windows.Forms;

namespace SqlConnector.TrayApp;

class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Find --instance <name> argument anywhere in the args list
        var instanceName = args
            .SkipWhile(a => !a.Equals("--instance", StringComparison.OrdinalIgnoreCase))
            .Skip(1)
            .FirstOrDefault() ?? "";

        var mutexName = string.IsNullOrWhiteSpace(instanceName)
            ? "Global\\SqlConnectorApp_v1"
            : $"Global\\SqlConnectorApp_{instanceName}";

        // The Global\ prefix makes the mutex visible across all sessions, so a second copy is
        // refused even from another user session.
        using var mutex = new System.Threading.Mutex(true, mutexName, out bool createdNew);
        if (!createdNew) return;

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // --tray runs the tray icon instead of the settings window, under the same mutex.
            if (args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase)))
            {
                Application.Run(new TrayApplicationContext(instanceName));
                return;
            }

            var svcName = string.IsNullOrWhiteSpace(instanceName)
                ? "SqlConnectorService"
                : $"SqlConnectorService_{instanceName}";
            var svcMgr = new ServiceManager(svcName);
            var cfgMgr = new Shared.ConfigManager(instanceName);
            var title  = string.IsNullOrWhiteSpace(instanceName)
                ? "SQL Connector"
                : $"SQL Connector ({instanceName})";

            Application.Run(new SettingsForm(svcMgr, cfgMgr) { Text = $"{title} — Settings / Paramètres" });
        }
        finally
        {
            // Release is valid here because this thread created the mutex with initial ownership.
            mutex.ReleaseMutex();
        }
    }
}

/*
 * Runs a tray icon that reports a Windows service's state and a separate connection status read
 * from the instance's data folder, refreshed every five seconds and after every menu action. The
 * constructor derives the service name and label from an optional instance name, builds the menu
 * (which assigns the menu-item fields), then starts the timer and refreshes at once. Each refresh
 * updates the tooltip, the disabled status item, which of Start/Stop/Restart are enabled, and any
 * open settings window. Exit stops polling and hides the icon before ending the message loop.
 */
using System.Drawing;
using System.ServiceProcess;
using SqlConnector.Shared;

namespace SqlConnector.TrayApp;

/// <summary>
/// Manages the system-tray icon, context menu, and lifecycle of the tray application.
/// ApplicationContext keeps the WinForms message loop alive without a visible main window.
/// Gère l'icône du system-tray, le menu contextuel et le cycle de vie de l'application tray.
/// ApplicationContext maintient la boucle de messages WinForms sans fenêtre principale visible.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly ServiceManager _svcMgr;
    private readonly ConfigManager _cfgMgr;
    private readonly System.Windows.Forms.Timer _pollTimer;
    private readonly string _instanceLabel;   // used in tray tooltip and window titles

    private SettingsForm? _settingsForm;
    /// <summary>
    /// These items are assigned in BuildContextMenu rather than declared readonly; RefreshTrayState
    /// dereferences them, so the menu must be built before the first refresh.
    /// </summary>
    private ToolStripMenuItem _miStatus;
    private ToolStripMenuItem _miStart;
    private ToolStripMenuItem _miStop;
    private ToolStripMenuItem _miRestart;

    // ── Constructor / Constructeur ────────────────────────────────────────────

    public TrayApplicationContext(string instanceName = "")
    {
        // A blank or whitespace name gives the default service; "A" gives "SqlConnectorService_A"
        // and the label "SQL Connector (A)".
        string serviceName = string.IsNullOrWhiteSpace(instanceName)
            ? "SqlConnectorService"
            : $"SqlConnectorService_{instanceName}";

        _svcMgr        = new ServiceManager(serviceName);
        _cfgMgr        = new ConfigManager(instanceName);
        _instanceLabel = string.IsNullOrWhiteSpace(instanceName)
            ? "SQL Connector"
            : $"SQL Connector ({instanceName})";

        // BuildContextMenu runs inside this initializer, which is what fills the _mi fields before
        // the refresh below.
        _trayIcon = new NotifyIcon
        {
            Icon             = BuildIcon(),
            Text             = _instanceLabel,
            Visible          = true,
            ContextMenuStrip = BuildContextMenu()
        };

        _trayIcon.DoubleClick += (_, _) => ShowSettings();

        // A WinForms timer raises Tick on the UI thread, so the handler can touch the menu and the
        // form directly.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 5_000 };  // check service status every 5s
        _pollTimer.Tick += (_, _) => RefreshTrayState();
        _pollTimer.Start();

        // The immediate refresh replaces the "Status: …" placeholder instead of waiting for the
        // first five-second tick.
        RefreshTrayState();
    }

    // ── Context menu / Menu contextuel ────────────────────────────────────────

    private ContextMenuStrip BuildContextMenu()
    {
        _miStatus = new ToolStripMenuItem("Status: …") { Enabled = false };
        _miStart  = new ToolStripMenuItem("Start",
            null, (_, _) => RunServiceOp(_svcMgr.Start,   "Service started / Service démarré"));
        _miStop   = new ToolStripMenuItem("Stop",
            null, (_, _) => RunServiceOp(_svcMgr.Stop,    "Service stopped / Service arrêté"));
        _miRestart = new ToolStripMenuItem("Restart",
            null, (_, _) => RunServiceOp(_svcMgr.Restart, "Service restarted / Service redémarré"));

        var menu = new ContextMenuStrip();

        menu.Items.Add(_miStatus);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Settings / Paramètres", null, (_, _) => ShowSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_miStart);
        menu.Items.Add(_miStop);
        menu.Items.Add(_miRestart);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit / Quitter", null, OnExit);

        return menu;
    }

    // ── State refresh / Rafraîchissement d'état ───────────────────────────────

    public void RefreshTrayState()
    {
        var  svcStatus = _svcMgr.GetStatus();
        var  wsStatus  = StatusReader.Read(_cfgMgr.AppDataPath);

        string label = BuildStatusText(svcStatus, wsStatus);
        _miStatus.Text = $"Status: {label}";

        string tip = $"{_instanceLabel} — {label}";
        // Keeps at most 63 characters: a 70-character tip loses its last 7, while shorter tips
        // pass unchanged.
        _trayIcon.Text = tip[..Math.Min(63, tip.Length)];   // NotifyIcon.Text limit

        // Start is enabled when the service is missing (null) or stopped, and Stop/Restart only
        // when running. In pending states such as StartPending, all three are disabled until a
        // later poll.
        _miStart  .Enabled = svcStatus is null or ServiceControllerStatus.Stopped;
        _miStop   .Enabled = svcStatus == ServiceControllerStatus.Running;
        _miRestart.Enabled = svcStatus == ServiceControllerStatus.Running;

        _settingsForm?.RefreshStatus();
    }

    /// <summary>
    /// Only Running looks at the connection status; a null status counts as disconnected. States
    /// not listed, such as Paused, show their enum name.
    /// </summary>
    private static string BuildStatusText(ServiceControllerStatus? svc, WsStatus? ws) => svc switch
    {
        ServiceControllerStatus.Running  => ws?.Connected == true
                                                ? "Running — VPS Connected"
                                                : "Running — VPS Disconnected",
        null                             => "Not installed / Non installé",
        ServiceControllerStatus.Stopped  => "Stopped / Arrêté",
        ServiceControllerStatus.StartPending  => "Starting… / Démarrage…",
        ServiceControllerStatus.StopPending   => "Stopping… / Arrêt…",
        _                                => svc.ToString()
    };

    // ── Actions ───────────────────────────────────────────────────────────────

    private void RunServiceOp(Action op, string successMsg)
    {
        // Success and failure both end in the finally refresh, so the enabled items match the
        // service even after an exception; errors are shown modally rather than rethrown.
        try
        {
            op();
            _trayIcon.ShowBalloonTip(3_000, _instanceLabel, successMsg, ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, $"{_instanceLabel} — Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            RefreshTrayState();
        }
    }

    private void ShowSettings()
    {
        // Only one settings window exists at a time: an open one is brought forward instead of
        // being duplicated.
        if (_settingsForm is null || _settingsForm.IsDisposed)
        {
            _settingsForm = new SettingsForm(_svcMgr, _cfgMgr);
            _settingsForm.Text = $"{_instanceLabel} — Settings / Paramètres";
            // Clearing the field on close lets the next call build a fresh form and stops
            // RefreshTrayState from calling into a closed one.
            _settingsForm.FormClosed += (_, _) => _settingsForm = null;
            _settingsForm.Show();
        }
        else
        {
            _settingsForm.Activate();
            _settingsForm.BringToFront();
        }
    }

    private void OnExit(object? s, EventArgs e)
    {
        // Stopping the timer first keeps a tick from refreshing during shutdown. Hiding the icon
        // removes it from the tray immediately.
        _pollTimer.Stop();
        _trayIcon.Visible = false;
        Application.Exit();
    }

    // ── Icon / Icône ──────────────────────────────────────────────────────────

    // Tries to load an icon file from the app directory; falls back to a programmatic icon.
    private static Icon BuildIcon()
    {
        string icoPath = Path.Combine(AppContext.BaseDirectory, "app.ico");
        if (File.Exists(icoPath))
        {
            // Any load failure, such as an unreadable file, falls through to the drawn icon.
            try { return new Icon(icoPath); } catch { /* fall through */ }
        }

        // Programmatic fallback: 32×32 database cylinder icon
        using var bmp = new Bitmap(32, 32);
        using var g   = Graphics.FromImage(bmp);

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.FillRectangle(new SolidBrush(Color.FromArgb(0, 120, 212)), 0, 0, 32, 32); // Windows blue

        // Top ellipse
        g.FillEllipse(Brushes.White, 5, 4,  22, 10);
        // Cylinder body
        g.FillRectangle(Brushes.White, 5, 9, 22, 12);
        // Drawing order matters: the white body covers the top ellipse's lower half, and this blue
        // ellipse then cuts the rim before the bottom ellipse closes the shape.
        g.FillEllipse(new SolidBrush(Color.FromArgb(0, 120, 212)), 5, 9, 22, 10);  // hole
        // Bottom ellipse
        g.FillEllipse(Brushes.White, 5, 18, 22, 10);

        // The bitmap and graphics are disposed when the method returns; the icon is built from the
        // HICON handle.
        return Icon.FromHandle(bmp.GetHicon());
    }

    protected override void Dispose(bool disposing)
    {
        // Timer and icon are released only on an explicit dispose, not from a finalizer.
        if (disposing)
        {
            _pollTimer.Dispose();
            _trayIcon.Dispose();
        }
        base.Dispose(disposing);
    }
}

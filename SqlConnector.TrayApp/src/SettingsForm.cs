/*
 * Shows and edits the connector's configuration and controls its service. The constructor builds
 * the controls, fills them from ConfigManager.Load and refreshes the status, then polls every 3
 * seconds. Each poll combines the service state with the connection state that StatusReader reads
 * from status.json. Save reloads the stored config and overwrites only the edited fields.
 * Connection tests and service operations run on thread-pool tasks and return to the UI thread
 * through Invoke before touching controls.
 */
using System.Data.Odbc;
using System.ServiceProcess;
using SqlConnector.Shared;

namespace SqlConnector.TrayApp;

public class SettingsForm : Form
{
    private readonly ServiceManager  _svcMgr;
    private readonly ConfigManager   _cfgMgr;
    private System.ComponentModel.IContainer? components = null;

    // Database
    private GroupBox grpConn = null!;
    private Label    lblConn = null!;
    private TextBox  txtConnection = null!;
    private Button   btnTest = null!;

    // Security
    private GroupBox grpSecurity = null!;
    private Label    lblApiKey = null!;
    private TextBox  txtApiKey = null!;
    private Button   btnCopyKey = null!;
    private Button   btnNewKey = null!;
    private CheckBox chkReadOnly = null!;

    // Service
    private GroupBox grpService = null!;
    private Label    lblVpsUrl = null!;
    private TextBox  txtVpsUrl = null!;
    private Label    lblClientId = null!;
    private TextBox  txtClientId = null!;
    private Button   btnCopyClientId = null!;
    private Label    lblStatus = null!;
    private Button   btnStart = null!;
    private Button   btnStop = null!;
    private Button   btnRestart = null!;

    // Footer
    private Button btnSave = null!;
    private Button btnClose = null!;

    public SettingsForm(ServiceManager svcMgr, ConfigManager cfgMgr)
    {
        _svcMgr = svcMgr;
        _cfgMgr = cfgMgr;
        InitializeComponent();
        LoadSettings();
        RefreshStatus();

        // A Forms timer raises Tick on the UI thread, so the poll needs no marshalling, and
        // stopping it on FormClosed ends the polling.
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += (_, _) => RefreshStatus();
        timer.Start();
        FormClosed += (_, _) => timer.Stop();
    }

    public void RefreshStatus()
    {
        // RunOp calls this from a worker thread, so the guard re-enters it on the UI thread before
        // any control is touched.
        if (InvokeRequired) { Invoke(RefreshStatus); return; }

        // Null means the service could not be queried, and it is shown as not installed.
        var svcStatus = _svcMgr.GetStatus();
        var ws        = StatusReader.Read(_cfgMgr.AppDataPath);

        (lblStatus.Text, lblStatus.ForeColor) = svcStatus switch
        {
            ServiceControllerStatus.Running      => BuildWsLabel(ws),
            ServiceControllerStatus.StartPending => ("● Starting… / Démarrage…", Color.DarkOrange),
            ServiceControllerStatus.StopPending  => ("● Stopping… / Arrêt…", Color.DarkOrange),
            null                                 => ("● Not installed / Non installé", Color.Gray),
            _                                    => ("● Stopped / Arrêté", Color.Red),
        };

        // Start stays usable when the service is stopped or was not found. Stop and Restart work
        // only while it is Running, and pending states disable all three.
        btnStart.Enabled   = svcStatus is null or ServiceControllerStatus.Stopped;
        btnStop.Enabled    = svcStatus == ServiceControllerStatus.Running;
        btnRestart.Enabled = svcStatus == ServiceControllerStatus.Running;
    }

    /// <summary>
    /// Reports the relay link only while the service runs. A missing status file gives "unknown",
    /// and a connected state shows the first eight ClientId characters, so "abcdef1234…" appears as
    /// [abcdef12…].
    /// </summary>
    private static (string Text, Color Color) BuildWsLabel(WsStatus? ws)
    {
        if (ws is null)
            return ("● Running — VPS status unknown", Color.DarkOrange);
        if (!ws.Connected)
            return ("● Running — VPS Disconnected / Déconnecté", Color.OrangeRed);
        return ($"● Running — VPS Connected ✓  [{ws.ClientId[..8]}…]", Color.Green);
    }

    private void LoadSettings()
    {
        var cfg = _cfgMgr.Load();
        txtConnection.Text = cfg.ConnectionString;
        txtApiKey.Text     = cfg.ApiKey;
        txtVpsUrl.Text     = cfg.VpsUrl;
        txtClientId.Text   = cfg.ClientId;
        chkReadOnly.Checked = cfg.ReadOnlyMode;
    }

    private void btnSave_Click(object sender, EventArgs e)
    {
        // Only the API key and relay URL are required, and an empty connection string is saved as
        // is.
        if (string.IsNullOrWhiteSpace(txtApiKey.Text))
        {
            MessageBox.Show("API Key cannot be empty.\nLa clé API ne peut pas être vide.",
                "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(txtVpsUrl.Text))
        {
            MessageBox.Show("VPS URL cannot be empty.\nL'URL du VPS ne peut pas être vide.",
                "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Reloading before overwriting keeps fields the form never edits, such as ClientId, at
        // their stored values.
        var cfg = _cfgMgr.Load();
        cfg.ConnectionString = txtConnection.Text.Trim();
        cfg.ApiKey       = txtApiKey.Text.Trim();
        cfg.VpsUrl       = txtVpsUrl.Text.Trim();
        cfg.ReadOnlyMode = chkReadOnly.Checked;
        _cfgMgr.Save(cfg);

        MessageBox.Show(
            "Settings saved. Restart the service to reconnect to the VPS.\n\n" +
            "Paramètres sauvegardés. Redémarrez le service pour reconnecter au VPS.",
            "Saved / Sauvegardé", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void CopyToClipboard(string text)
    {
        // Blank text is ignored, so the clipboard keeps its previous contents.
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            Clipboard.SetText(text);
        }
        catch (System.Threading.ThreadStateException)
        {
            // Not on an STA thread — use a dedicated STA thread
            var t = new System.Threading.Thread(() => Clipboard.SetText(text));
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            // Joining keeps the copy synchronous, so the caller returns only after the clipboard
            // is set.
            t.Join();
        }
    }

    private void btnCopyKey_Click(object sender, EventArgs e)
        => CopyToClipboard(txtApiKey.Text);

    private void btnNewKey_Click(object sender, EventArgs e)
    {
        var result = MessageBox.Show(
            "Generate a new API key? All connected n8n workflows will need updating.\n\n" +
            "Générer une nouvelle clé API? Tous les workflows n8n devront être mis à jour.",
            "Confirm / Confirmer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // The "N" format gives 32 hex digits with no hyphens. The key only fills the box and is
        // stored only when Save is clicked.
        if (result == DialogResult.Yes)
            txtApiKey.Text = Guid.NewGuid().ToString("N");
    }

    private void btnCopyClientId_Click(object sender, EventArgs e)
    {
        CopyToClipboard(txtClientId.Text);
        // The confirmation appears only when something was actually copied, matching
        // CopyToClipboard's blank check.
        if (!string.IsNullOrWhiteSpace(txtClientId.Text))
            MessageBox.Show(
                "Client ID copied! Paste it as the X-Client-ID header in n8n.\n\n" +
                "Client ID copié! Collez-le dans le header X-Client-ID dans n8n.",
                "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void btnTest_Click(object sender, EventArgs e)
    {
        // Disabling the button prevents overlapping tests. The text is read here because the
        // worker thread must not touch controls.
        btnTest.Enabled = false;
        btnTest.Text    = "Testing…";
        string connStr  = txtConnection.Text.Trim();
        Task.Run(() =>
        {
            string msg; bool ok;
            try
            {
                using var conn = new OdbcConnection(connStr);
                // Opening is the whole test, and disposal closes the connection again.
                conn.Open();
                msg = "Connection successful!\nConnexion réussie!"; ok = true;
            }
            catch (Exception ex)
            {
                msg = $"Connection failed / Échec de connexion:\n{ex.Message}"; ok = false;
            }
            // The result dialog and the button reset go back to the UI thread.
            Invoke(() =>
            {
                MessageBox.Show(msg, "Test",
                    MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                btnTest.Enabled = true;
                btnTest.Text    = "Test Connection";
            });
        });
    }

    private void btnStart_Click(object sender, EventArgs e)   => RunOp(() => _svcMgr.Start());
    private void btnStop_Click(object sender, EventArgs e)    => RunOp(() => _svcMgr.Stop());
    private void btnRestart_Click(object sender, EventArgs e) => RunOp(() => _svcMgr.Restart());

    private void RunOp(Action op)
    {
        // All three buttons stay disabled while the operation runs. The finally block calls
        // RefreshStatus, which re-enables them to match the new state, even after a failure.
        btnStart.Enabled = btnStop.Enabled = btnRestart.Enabled = false;
        Task.Run(() =>
        {
            try { op(); }
            catch (UnauthorizedAccessException)
            {
                Invoke(() => MessageBox.Show(
                    "Administrator rights are required to start/stop the service.\n" +
                    "Right-click the desktop shortcut → Run as administrator.\n\n" +
                    "Droits administrateur requis pour démarrer/arrêter le service.\n" +
                    "Clic droit sur le raccourci → Exécuter en tant qu'administrateur.",
                    "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
            catch (Exception ex)
            {
                Invoke(() => MessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
            finally { Invoke(RefreshStatus); }
        });
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal also disposes the child controls added in InitializeComponent.
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the whole layout in code with absolute pixel positions for a fixed-size window. The
    /// Text set here is replaced by Program's object initializer, which runs after the constructor.
    /// </summary>
    private void InitializeComponent()
    {
        // Form
        Text              = "SQL Connector — Settings / Paramètres";
        ClientSize        = new Size(540, 540);
        FormBorderStyle   = FormBorderStyle.FixedSingle;
        MaximizeBox       = false;
        MinimizeBox       = true;
        ShowInTaskbar     = true;
        StartPosition     = FormStartPosition.CenterScreen;
        Font              = new Font("Segoe UI", 9F);

        // ── Database group ──────────────────────────────────────
        grpConn = new GroupBox { Text = "Database Connection / Connexion base de données",
            Location = new Point(12, 12), Size = new Size(516, 90) };
        lblConn = new Label { Text = "ODBC Connection String:", Location = new Point(10, 22), AutoSize = true };
        txtConnection = new TextBox { Location = new Point(10, 44), Size = new Size(390, 23) };
        btnTest = new Button { Text = "Test Connection", Location = new Point(408, 43), Size = new Size(98, 25) };
        btnTest.Click += btnTest_Click;
        grpConn.Controls.AddRange(new Control[] { lblConn, txtConnection, btnTest });

        // ── Security group ──────────────────────────────────────
        grpSecurity = new GroupBox { Text = "Security / Sécurité",
            Location = new Point(12, 114), Size = new Size(516, 110) };
        lblApiKey    = new Label { Text = "API Key (X-API-Key header):", Location = new Point(10, 22), AutoSize = true };
        txtApiKey    = new TextBox { Location = new Point(10, 44), Size = new Size(300, 23) };
        btnCopyKey   = new Button { Text = "Copy",    Location = new Point(318, 43), Size = new Size(80, 25) };
        btnCopyKey.Click += btnCopyKey_Click;
        btnNewKey    = new Button { Text = "New Key", Location = new Point(406, 43), Size = new Size(100, 25) };
        btnNewKey.Click += btnNewKey_Click;
        chkReadOnly  = new CheckBox { Text = "Read-only mode — block INSERT / UPDATE / DELETE / DROP",
            Location = new Point(10, 78), AutoSize = true };
        grpSecurity.Controls.AddRange(new Control[] { lblApiKey, txtApiKey, btnCopyKey, btnNewKey, chkReadOnly });

        // ── Service group ───────────────────────────────────────
        grpService = new GroupBox { Text = "Windows Service / VPS Connection",
            Location = new Point(12, 236), Size = new Size(516, 200) };
        lblVpsUrl   = new Label { Text = "VPS WebSocket URL:", Location = new Point(10, 22), AutoSize = true };
        txtVpsUrl   = new TextBox { Location = new Point(10, 44), Size = new Size(496, 23) };
        lblClientId = new Label { Text = "Client ID (X-Client-ID header) — auto-generated, read-only:",
            Location = new Point(10, 78), AutoSize = true };
        txtClientId = new TextBox { Location = new Point(10, 98), Size = new Size(400, 23),
            ReadOnly = true, BackColor = SystemColors.Control };
        btnCopyClientId = new Button { Text = "Copy", Location = new Point(418, 97), Size = new Size(88, 25) };
        btnCopyClientId.Click += btnCopyClientId_Click;
        lblStatus   = new Label { Text = "● Checking…", Location = new Point(10, 136), AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        btnStart    = new Button { Text = "Start",   Location = new Point(220, 161), Size = new Size(88, 27) };
        btnStop     = new Button { Text = "Stop",    Location = new Point(316, 161), Size = new Size(88, 27) };
        btnRestart  = new Button { Text = "Restart", Location = new Point(412, 161), Size = new Size(94, 27) };
        btnStart.Click   += btnStart_Click;
        btnStop.Click    += btnStop_Click;
        btnRestart.Click += btnRestart_Click;
        grpService.Controls.AddRange(new Control[] {
            lblVpsUrl, txtVpsUrl, lblClientId, txtClientId, btnCopyClientId, lblStatus, btnStart, btnStop, btnRestart });

        // ── Footer ──────────────────────────────────────────────
        btnSave  = new Button { Text = "Save / Sauvegarder", Location = new Point(12, 450),
            Size = new Size(160, 35), BackColor = Color.FromArgb(0, 120, 212), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat };
        btnSave.FlatAppearance.BorderSize = 0;
        btnSave.Click += btnSave_Click;
        btnClose = new Button { Text = "Close / Fermer", Location = new Point(408, 450), Size = new Size(120, 35) };
        btnClose.Click += (_, _) => Close();

        // ── Add to form ─────────────────────────────────────────
        Controls.AddRange(new Control[] { grpConn, grpSecurity, grpService, btnSave, btnClose });
    }
}

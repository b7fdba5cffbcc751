/*
 * Drives the tray app's settings window through its private controls on the single STA thread that
 * Ui.Run provides, then checks the config and service files each action leaves. Message boxes are
 * answered by Ui's timer and read back from Ui.Boxes as "caption: text". Work done in the
 * background is awaited with Ui.PumpUntil, which keeps that timer firing.
 */
using System.Threading;
using SqlConnector.Shared;
using SqlConnector.TrayApp;
using Xunit;

namespace SqlConnector.Tests;

public class SettingsFormTests
{
    [Fact]
    public void Open_creates_the_config_and_shows_it_in_one_window_per_instance() => Ui.Run(name =>
    {
        // Main runs on its own STA thread because it runs its own message loop and returns only
        // once the window closes, which the final Join waits for.
        var main = typeof(SettingsForm).Assembly.EntryPoint!;
        var first = new Thread(() => main.Invoke(null, new object[] { new[] { "--instance", name } }));
        first.SetApartmentState(ApartmentState.STA);
        first.Start();
        SettingsForm? form = null;
        // Polls OpenForms for up to 30 seconds, pumping this thread's messages meanwhile, until
        // the other thread's form appears.
        Ui.PumpUntil(() => (form = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault()) != null);

        // Opening with no config on disk must have created one whose key is 32 lowercase hex
        // digits.
        var stored = new ConfigManager(name).Load();
        Assert.Matches("^[0-9a-f]{32}$", stored.ApiKey);
        // The controls belong to the first thread, so they are read through Invoke.
        form!.Invoke(() =>
        {
            Assert.Equal($"SQL Connector ({name}) — Settings / Paramètres", form.Text);
            Assert.Equal(stored.ApiKey, Ui.Get<TextBox>(form, "txtApiKey").Text);
            Assert.Equal(stored.ClientId, Ui.Get<TextBox>(form, "txtClientId").Text);
        });
        // A second launch for the same instance, with an extra flag and the option in another
        // case, must return at once and leave the single window.
        main.Invoke(null, new object[] { new[] { "--verbose", "--Instance", name } });   // returns at once
        Assert.Single(Application.OpenForms.OfType<SettingsForm>());

        // Closing the window must end the first Main within the ten-second join.
        form.Invoke(() => Ui.Click(form, "btnClose"));   // job 9
        Assert.True(first.Join(10_000));
    });

    [Fact]
    public void Save_validates_then_stores_the_edited_fields_and_keeps_the_client_id() => Ui.Run(name =>
    {
        var form = Ui.Settings(name);
        var before = new ConfigManager(name).Load();
        // A whitespace-only key fails first; a filled key with an empty URL then fails on the URL,
        // giving exactly two boxes in that order.
        Ui.Get<TextBox>(form, "txtApiKey").Text = "  ";
        Ui.Click(form, "btnSave");
        Ui.Get<TextBox>(form, "txtApiKey").Text = "key";
        Ui.Get<TextBox>(form, "txtVpsUrl").Text = "";
        Ui.Click(form, "btnSave");
        // Only each box's first line is compared.
        Assert.Equal(new[] { "Validation: API Key cannot be empty.", "Validation: VPS URL cannot be empty." },
            Ui.Boxes.Select(b => b.Split('\n')[0]));
        Assert.Equal(before.ApiKey, new ConfigManager(name).Load().ApiKey);

        // Surrounding spaces are trimmed on save, so " DSN=Sales " is stored as "DSN=Sales".
        Ui.Get<TextBox>(form, "txtConnection").Text = " DSN=Sales ";
        Ui.Get<TextBox>(form, "txtVpsUrl").Text = "wss://relay.test/ws";
        Ui.Get<CheckBox>(form, "chkReadOnly").Checked = false;
        Ui.Click(form, "btnSave");
        var after = new ConfigManager(name).Load();
        Assert.StartsWith("Saved / Sauvegardé:", Ui.Boxes.Last());
        // The client id must come through the save unchanged.
        Assert.Equal(("DSN=Sales", "key", "wss://relay.test/ws", false, before.ClientId),
            (after.ConnectionString, after.ApiKey, after.VpsUrl, after.ReadOnlyMode, after.ClientId));
    });

    [Fact]
    public void Test_connection_opens_the_odbc_string_and_reports_success_or_failure() => Ui.Run(name =>
    {
        var form = Ui.Settings(name);
        var button = Ui.Get<Button>(form, "btnTest");
        var database = Path.Combine(Path.GetTempPath(), name + ".db");
        foreach (var connection in new[] { $"Driver=SQLite3;Database={database}", "DSN=NoSuchDsn" })
        {
            Ui.Get<TextBox>(form, "txtConnection").Text = connection;
            // The test runs in the background: the button is disabled at once and re-enabled when
            // the test ends, so pumping waits for that.
            button.PerformClick();
            Assert.False(button.Enabled);
            Ui.PumpUntil(() => button.Enabled);
        }
        File.Delete(database);
        Assert.StartsWith("Test: Connection successful!", Ui.Boxes[0]);
        Assert.StartsWith("Test: Connection failed / Échec de connexion:", Ui.Boxes[1]);
        // IM002 is the ODBC driver manager's code for a data source name it cannot find.
        Assert.Contains("IM002", Ui.Boxes[1]);
    });

    [Fact]
    public void Copy_puts_the_api_key_on_the_clipboard_and_ignores_blank_text() => Ui.Run(name =>
    {
        var form = Ui.Settings(name);
        // This first copy puts the stored key on the clipboard, which is still there once the
        // blank copy is ignored.
        Ui.Click(form, "btnCopyKey");
        Assert.Equal(Ui.Get<TextBox>(form, "txtApiKey").Text, Clipboard.GetText());
        Ui.Get<TextBox>(form, "txtApiKey").Text = " ";
        Ui.Click(form, "btnCopyKey");
        Assert.Equal(new ConfigManager(name).Load().ApiKey, Clipboard.GetText());
    });

    [Fact]
    public void New_key_fills_the_box_only_after_yes_and_stores_nothing() => Ui.Run(name =>
    {
        var form = Ui.Settings(name);
        var stored = new ConfigManager(name).Load().ApiKey;
        // Every box is answered with Ui.Reply, so No declines the new-key confirmation.
        Ui.Reply = DialogResult.No;
        Ui.Click(form, "btnNewKey");
        Assert.Equal(stored, Ui.Get<TextBox>(form, "txtApiKey").Text);
        Ui.Reply = DialogResult.Yes;
        Ui.Click(form, "btnNewKey");
        Assert.Matches("^[0-9a-f]{32}$", Ui.Get<TextBox>(form, "txtApiKey").Text);
        Assert.NotEqual(stored, Ui.Get<TextBox>(form, "txtApiKey").Text);
        // The new key only fills the box; the stored key stays as it was.
        Assert.Equal(stored, new ConfigManager(name).Load().ApiKey);
    });

    [Fact]
    public void Copy_client_id_puts_it_on_the_clipboard_and_says_so() => Ui.Run(name =>
    {
        var form = Ui.Settings(name);
        Ui.Click(form, "btnCopyClientId");
        Assert.Equal(new ConfigManager(name).Load().ClientId, Clipboard.GetText());
        Assert.StartsWith("Copied: Client ID copied!", Assert.Single(Ui.Boxes));
    });

    [Fact]
    public void Status_line_follows_the_service_and_the_relay_state() => Ui.Run(name =>
    {
        var form = Ui.Settings(name);
        var status = Path.Combine(new ConfigManager(name).AppDataPath, "status.json");
        // Cases run in order and the files persist, so the relay file is absent until the sixth
        // case. Pending states disable all three buttons, and the last case shows the client id
        // cut to eight characters: abcdef1234567890 becomes abcdef12….
        var cases = new (string? Service, string? Relay, string Line, string Enabled)[]
        {
            (null,           null, "● Not installed / Non installé", "Start"),
            ("Stopped",      null, "● Stopped / Arrêté", "Start"),
            ("StartPending", null, "● Starting… / Démarrage…", ""),
            ("StopPending",  null, "● Stopping… / Arrêt…", ""),
            ("Running",      null, "● Running — VPS status unknown", "Stop Restart"),
            ("Running",      "{\"connected\":false}", "● Running — VPS Disconnected / Déconnecté", "Stop Restart"),
            ("Running",      "{\"connected\":true,\"clientId\":\"abcdef1234567890\"}",
                             "● Running — VPS Connected ✓  [abcdef12…]", "Stop Restart"),
        };
        foreach (var (service, relay, line, enabled) in cases)
        {
            if (service != null) File.WriteAllText(Ui.Service(name), service);
            if (relay != null) File.WriteAllText(status, relay);
            form.RefreshStatus();
            Assert.Equal(line, Ui.Get<Label>(form, "lblStatus").Text);
            Assert.Equal(enabled, string.Join(" ", new[] { "Start", "Stop", "Restart" }
                .Where(b => Ui.Get<Button>(form, "btn" + b).Enabled)));
        }
    });

    [Fact]
    public void Start_stop_and_restart_change_the_service_or_report_why_not() => Ui.Run(name =>
    {
        var form = Ui.Settings(name);
        var line = Ui.Get<Label>(form, "lblStatus");
        Ui.Click(form, "btnStart");
        Ui.PumpUntil(() => Ui.Boxes.Count == 1);
        Assert.StartsWith("Error: Service SqlConnectorService_" + name, Ui.Boxes[0]);

        File.WriteAllText(Ui.Service(name), "Stopped");
        form.RefreshStatus();
        Ui.Click(form, "btnStart");
        // Start works in the background, so the test pumps until the label changes.
        Ui.PumpUntil(() => line.Text.StartsWith("● Running"));
        Ui.Click(form, "btnRestart");
        Ui.PumpUntil(() => Ui.Get<Button>(form, "btnStop").Enabled);
        Assert.Equal("Running", File.ReadAllText(Ui.Service(name)));
        Assert.Single(Ui.Boxes);
        Ui.Click(form, "btnStop");
        Ui.PumpUntil(() => line.Text == "● Stopped / Arrêté");

        File.SetAttributes(Ui.Service(name), FileAttributes.ReadOnly);
        Ui.Click(form, "btnStart");
        Ui.PumpUntil(() => Ui.Boxes.Count == 2);
        Assert.StartsWith("Access Denied: Administrator rights are required", Ui.Boxes[1]);
        Assert.True(Ui.Get<Button>(form, "btnStart").Enabled);
    });
}

/*
 * Builds the tray context for a fresh instance and works its notify icon and context menu through
 * private fields. It checks the tooltip, the enabled items, the service file after menu clicks,
 * reuse of the settings window, and shutdown. Menu actions are checked right after PerformClick,
 * so they complete before the click returns.
 */
using SqlConnector.Shared;
using SqlConnector.TrayApp;
using Xunit;

namespace SqlConnector.Tests;

public class TrayTests
{
    /// <summary>
    /// Finds the one menu item whose text starts with the given prefix; Single throws when none or
    /// several match.
    /// </summary>
    static ToolStripItem Item(TrayApplicationContext tray, string text) =>
        Ui.Get<NotifyIcon>(tray, "_trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith(text));

    [Fact]
    public void Icon_tooltip_and_status_item_follow_the_service_and_the_relay() => Ui.Run(name =>
    {
        // The long name pushes the tooltip past 63 characters, so it must be cut to its first 63.
        name += "-with-a-long-instance-name";
        File.WriteAllText(Ui.Service(name), "Running");
        Directory.CreateDirectory(new ConfigManager(name).AppDataPath);
        // The relay file sets connected but has no client id, so no id appears after "Connected".
        File.WriteAllText(Path.Combine(new ConfigManager(name).AppDataPath, "status.json"), "{\"connected\":true}");
        using var tray = new TrayApplicationContext(name);
        var icon = Ui.Get<NotifyIcon>(tray, "_trayIcon");
        Assert.NotNull(icon.Icon);
        Assert.Equal($"SQL Connector ({name}) — Running — VPS Connected"[..63], icon.Text);
        // The status item only displays state and cannot be clicked.
        Assert.False(Item(tray, "Status:").Enabled);
        Assert.Equal("Status: Running — VPS Connected", Item(tray, "Status:").Text);
        // While the service is Running, only Stop and Restart are enabled.
        Assert.Equal(new[] { false, true, true }, new[] { "Start", "Stop", "Restart" }.Select(i => Item(tray, i).Enabled));
        File.Delete(Ui.Service(name));
        tray.RefreshTrayState();
        Assert.Equal("Status: Not installed / Non installé", Item(tray, "Status:").Text);
        Directory.Delete(new ConfigManager(name).AppDataPath, true);
    });

    [Fact]
    public void Menu_start_and_stop_change_the_service_or_show_the_error() => Ui.Run(name =>
    {
        File.WriteAllText(Ui.Service(name), "Stopped");
        using var tray = new TrayApplicationContext(name);
        Item(tray, "Start").PerformClick();
        Assert.Equal("Running", File.ReadAllText(Ui.Service(name)));
        Assert.True(Item(tray, "Stop").Enabled);
        Item(tray, "Stop").PerformClick();
        Assert.Equal("Stopped", File.ReadAllText(Ui.Service(name)));
        Assert.Empty(Ui.Boxes);

        File.SetAttributes(Ui.Service(name), FileAttributes.ReadOnly);
        Item(tray, "Start").PerformClick();
        // A failed start shows one error box captioned with the instance name and carrying the
        // exception's message.
        Assert.StartsWith($"SQL Connector ({name}) — Error: Access to service", Assert.Single(Ui.Boxes));
    });

    [Fact]
    public void Open_settings_twice_gives_one_window() => Ui.Run(name =>
    {
        using var tray = new TrayApplicationContext(name);
        Item(tray, "Open Settings").PerformClick();
        // A second click brings back the open window instead of adding one.
        Item(tray, "Open Settings").PerformClick();
        var form = Assert.Single(Application.OpenForms.OfType<SettingsForm>());
        Assert.Equal($"SQL Connector ({name}) — Settings / Paramètres", form.Text);
        form.Close();
        // After the window closes, a new one is created.
        Item(tray, "Open Settings").PerformClick();
        Assert.NotSame(form, Assert.Single(Application.OpenForms.OfType<SettingsForm>()));
    });

    [Fact]
    public void Exit_hides_the_icon_and_ends_the_message_loop() => Ui.Run(name =>
    {
        using var tray = new TrayApplicationContext(name);
        var exit = new System.Windows.Forms.Timer { Interval = 200 };
        // Application.Run blocks, so a timer clicks Exit from inside the loop after 200 ms. Run's
        // return shows that the loop ended.
        exit.Tick += (_, _) => { exit.Stop(); Item(tray, "Exit").PerformClick(); };
        exit.Start();
        Application.Run(tray);
        Assert.False(Ui.Get<NotifyIcon>(tray, "_trayIcon").Visible);
        Assert.False(Ui.Get<System.Windows.Forms.Timer>(tray, "_pollTimer").Enabled);
    });
}

/*
 * Test helpers. The tests run one after another on one STA thread, as the program's UI thread,
 * each under its own instance name, with the service stand-in's folder in the temp folder. A
 * WinForms timer answers every message box that opens and records its caption and text.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using SqlConnector.Shared;
using SqlConnector.TrayApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SqlConnector.Tests;

static class Ui
{
    public static readonly string ServicesDir = Path.Combine(Path.GetTempPath(), "sqlconnector-tests");
    public static List<string> Boxes = new();
    public static DialogResult Reply = DialogResult.OK;

    // One thread serves every test: under Mono, Application.Exit ends the message loop of the
    // thread that first used WinForms.
    static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        Directory.CreateDirectory(ServicesDir);
        Environment.SetEnvironmentVariable("SERVICES_DIR", ServicesDir);
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action<string> body)
    {
        var name = "T" + Guid.NewGuid().ToString("N")[..8];
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            Boxes = new(); Reply = DialogResult.OK;
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Boxes.Add($"{box.Text}: {Get<string>(box, "msgbox_text")}");
                    box.DialogResult = Reply;
                }
            };
            timer.Start();
            try { body(name); } catch (Exception e) { error = e; }
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            done.Set();
        });
        done.Wait();
        if (Directory.Exists(new ConfigManager(name).AppDataPath)) Directory.Delete(new ConfigManager(name).AppDataPath, true);
        var service = Service(name);
        if (File.Exists(service)) { File.SetAttributes(service, FileAttributes.Normal); File.Delete(service); }
        if (error != null) throw new TargetInvocationException(error);
    }

    public static string Service(string name) => Path.Combine(ServicesDir, "SqlConnectorService_" + name);

    public static void PumpUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static SettingsForm Settings(string name)
    {
        var form = new SettingsForm(new ServiceManager("SqlConnectorService_" + name), new ConfigManager(name));
        form.Show();
        return form;
    }

    public static void Click(Form form, string button) => Get<Button>(form, button).PerformClick();

    public static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}

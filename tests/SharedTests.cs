/*
 * Checks that ConfigManager keeps a separate config per instance name and survives a corrupt file.
 * Also checks that StatusReader parses the relay's camel-case status.json, or returns null.
 */
using SqlConnector.Shared;
using SqlConnector.TrayApp;
using Xunit;

namespace SqlConnector.Tests;

public class SharedTests
{
    [Fact]
    public void Config_is_saved_and_loaded_per_instance_and_a_bad_file_gives_a_default_and_is_kept() => Ui.Run(name =>
    {
        var manager = new ConfigManager(name);
        var config = manager.Load();
        // Loading with no file on disk writes a default config.
        Assert.True(File.Exists(Path.Combine(manager.AppDataPath, "config.json")));
        config.ConnectionString = "DSN=Sales";
        manager.Save(config);
        Assert.Equal("DSN=Sales", new ConfigManager(name).Load().ConnectionString);
        Assert.NotEqual("DSN=Sales", new ConfigManager(name + "B").Load().ConnectionString);
        // Ui.Run cleans up only its own instance's folder, so the second instance's folder is
        // removed here.
        Directory.Delete(new ConfigManager(name + "B").AppDataPath, true);

        File.WriteAllText(Path.Combine(manager.AppDataPath, "config.json"), "{ not json");
        // A corrupt file yields a new default with a fresh client id, and the bad file is left as
        // it was.
        Assert.NotEqual(config.ClientId, manager.Load().ClientId);
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(manager.AppDataPath, "config.json")));
    });

    [Fact]
    public void Status_is_read_by_its_camel_case_names_and_a_missing_or_bad_file_gives_null() => Ui.Run(name =>
    {
        var folder = new ConfigManager(name).AppDataPath;
        Directory.CreateDirectory(folder);
        Assert.Null(StatusReader.Read(folder));
        File.WriteAllText(Path.Combine(folder, "status.json"),
            "{\"connected\":true,\"clientId\":\"c1\",\"vpsUrl\":\"wss://r/ws\",\"timestamp\":\"t\"}");
        Assert.Equal(new WsStatus(true, "c1", "wss://r/ws", "t"), StatusReader.Read(folder));
        // Truncated JSON gives null rather than an exception.
        File.WriteAllText(Path.Combine(folder, "status.json"), "{\"connected\":");
        Assert.Null(StatusReader.Read(folder));
    });
}

/*
 * Stores one settings object as indented JSON in a config.json under the machine-wide application
 * data folder. Load returns saved settings, or creates, saves and returns defaults when the file
 * is missing.
 */
using System.Text.Json;

namespace SqlConnector.Shared
{
    public class ConfigManager
    {
        private readonly string _appDataFolder;
        private readonly string _configPath;
        
        public string AppDataPath => _appDataFolder;

        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true
        };

        public ConfigManager(string? instanceName = null)
        {
            // Null or whitespace names share "SqlConnector"; a name such as "B" gives
            // "SqlConnector_B", so separate instances keep separate files.
            var folderName = string.IsNullOrWhiteSpace(instanceName) ? "SqlConnector" : $"SqlConnector_{instanceName}";
            _appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                folderName
            );
            _configPath = Path.Combine(_appDataFolder, "config.json");
        }

        public AppConfig Load()
        {
            try
            {
                if (!File.Exists(_configPath))
                    return CreateDefault();

                var json = File.ReadAllText(_configPath);
                // A file holding JSON null deserializes to null, which also falls back to saved
                // defaults.
                return JsonSerializer.Deserialize<AppConfig>(json) ?? CreateDefault();
            }
            catch
            {
                // Read, parse or save failures return defaults without writing them, so each such
                // call gets new random keys.
                return new AppConfig();
            }
        }

        public void Save(AppConfig config)
        {
            Directory.CreateDirectory(_appDataFolder);
            var json = JsonSerializer.Serialize(config, _jsonOptions);
            File.WriteAllText(_configPath, json);
        }

        private AppConfig CreateDefault()
        {
            var config = new AppConfig();
            Save(config);
            return config;
        }
    }
}

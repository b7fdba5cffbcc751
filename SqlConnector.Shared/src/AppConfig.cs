/*
 * Holds the connector settings; each new instance has its own random identifiers, read-only mode
 * on, and empty connection string and log path.
 */
namespace SqlConnector.Shared
{
    public class AppConfig
    {
        public string ConnectionString { get; set; } = "";
        /// <summary>
        /// Format "N" gives 32 hex digits with no dashes, so fresh keys differ per instance.
        /// </summary>
        public string ApiKey { get; set; } = Guid.NewGuid().ToString("N");
        public string VpsUrl { get; set; } = "wss://relay.example/ws";
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
        public bool ReadOnlyMode { get; set; } = true;
        public string LogPath { get; set; } = "";
    }
}

/*
 * Reads the service's relay connection state from status.json in the given folder into WsStatus,
 * mapping its camelCase JSON names. A missing file, a read error or malformed JSON all yield null,
 * which the form shows as unknown.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlConnector.TrayApp;

public record WsStatus(
    [property: JsonPropertyName("connected")] bool   Connected,
    [property: JsonPropertyName("clientId")]  string ClientId,
    [property: JsonPropertyName("vpsUrl")]    string VpsUrl,
    [property: JsonPropertyName("timestamp")] string Timestamp);

public static class StatusReader
{
    private static readonly JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };

    public static WsStatus? Read(string appDataPath)
    {
        try
        {
            var path = Path.Combine(appDataPath, "status.json");
            if (!File.Exists(path)) return null;
            // A file that holds only the JSON literal null also deserializes to null.
            return JsonSerializer.Deserialize<WsStatus>(File.ReadAllText(path), JsonOpts);
        }
        catch { return null; }
    }
}

/*
 * Entity for a submitted report, stored as raw JSON in a jsonb column together with a session id
 * and a UTC timestamp. FromJson takes the top-level "report" object and keeps its full JSON text
 * unchanged. From inside that object it reads the optional timestamp and session_id. A missing or
 * unparsable timestamp falls back to the current UTC time, and a missing session_id becomes an
 * empty string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;

public class Report
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    [Required] public string sessionId { get; set; } = string.Empty;
    [Column(TypeName = "jsonb")] public string report { get; set; } = string.Empty;
    public DateTime timestamp { get; set; }

    public static Report FromJson(string jsonContent)
    {
        var document = JsonSerializer.Deserialize<JsonElement>(jsonContent);
        // GetProperty throws if "report" is absent; for an object, ToString returns its raw JSON
        // text.
        var reportElement = document.GetProperty("report");
        var reportJson = reportElement.ToString();

        // Extract timestamp
        string? timestampStr = null;
        // TryGetProperty throws if "report" is not an object, and GetString throws if the value is
        // present but not a string.
        if (reportElement.TryGetProperty("timestamp", out var tsProp))
        {
            timestampStr = tsProp.GetString();
        }

        // Extract session_id
        string? sessionIdStr = null;
        if (reportElement.TryGetProperty("session_id", out var sessionProp))
        {
            sessionIdStr = sessionProp.GetString();
        }

        // Parse timestamp or use current UTC time
        DateTime parsedTimestamp;
        if (!string.IsNullOrEmpty(timestampStr) && DateTime.TryParse(timestampStr, out parsedTimestamp))
        {
            // A timestamp without a designator is taken as UTC; one with an offset, which TryParse
            // turns into local time, is converted back to UTC.
            parsedTimestamp = parsedTimestamp.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsedTimestamp, DateTimeKind.Utc) : parsedTimestamp.ToUniversalTime();
        }
        else
        {
            parsedTimestamp = DateTime.UtcNow;
        }

        return new Report
        {
            timestamp = parsedTimestamp,
            sessionId = sessionIdStr ?? string.Empty,
            report = reportJson
        };
    }
}

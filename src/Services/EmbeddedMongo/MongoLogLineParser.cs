/*
 * Turns lines of mongod's JSON log output into MongoLogEvent values. Parse pulls the severity,
 * component, context, message and attributes from a line, and MapSeverity converts the severity
 * letter into a Microsoft.Extensions.Logging level. Absent fields become empty strings, or null
 * for attributes.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Landeza.Server.Common.Services.EmbeddedMongo;

public static class MongoLogLineParser
{
    /// <summary>
    ///     v8 mongod emits one JSON object per log line:
    ///     {"t":{"$date":"…"},"s":"I","c":"CONTROL","ctx":"initandlisten","msg":"…","attr":{…}}
    ///     Severity letters per MongoDB 8 spec: F=Fatal, E=Error, W=Warning, I=Information, D=Debug,
    ///     anything else → Information. Malformed lines degrade to a
    ///     raw Debug-level event with the original string preserved.
    /// </summary>
    public static MongoLogEvent Parse(string line)
    {
        // Null, empty or whitespace lines skip parsing entirely. A null line gets an empty Raw, so
        // Raw is not null here.
        if (string.IsNullOrWhiteSpace(line))
        {
            return new MongoLogEvent { Level = LogLevel.Debug, Raw = line ?? string.Empty };
        }

        try {
            // The document is disposed when Parse returns, which is why attr is cloned below.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A missing s falls back to I, which MapSeverity maps to Information.
            var sev = root.TryGetProperty("s", out var s) ? s.GetString() : "I";
            return new MongoLogEvent {
                                         Level      = MapSeverity(sev),
                                         Component  = root.TryGetProperty("c", out var c) ? c.GetString() : string.Empty,
                                         Context    = root.TryGetProperty("ctx", out var ctx) ? ctx.GetString() : string.Empty,
                                         Message    = root.TryGetProperty("msg", out var msg) ? msg.GetString() : string.Empty,
                                         Attributes = root.TryGetProperty("attr", out var attr) ? attr.Clone() : null,
                                         Raw        = line
                                     };
        }
        catch (JsonException) {
            // Only JsonException is caught here, and Raw keeps the unparsed line.
            return new MongoLogEvent { Level = LogLevel.Debug, Raw = line };
        }
    }

    public static LogLevel MapSeverity(string severity)
    {
        // A null or empty severity maps to Information.
        if (string.IsNullOrEmpty(severity)) { return LogLevel.Information; }

        // Only the first character counts, compared case-insensitively: "w" gives Warning and "D2"
        // gives Debug.
        return char.ToUpperInvariant(severity[0]) switch
        {
            'F' => LogLevel.Critical,
            'E' => LogLevel.Error,
            'W' => LogLevel.Warning,
            'I' => LogLevel.Information,
            'D' => LogLevel.Debug,
            _ => LogLevel.Information
        };
    }
}

/*
 * Appends each request log entry as one JSON line to requests-<yyyyMMdd>.ndjson in the log folder,
 * written with the service's JSON options so the log page reads it back. A failed write is reported
 * through TryWrite's result and never thrown.
 */
using System.Text.Json;
using SolsaRex.Service.Health;

namespace SolsaRex.Service.Logging;

public sealed class NdjsonRequestLogSink : IRequestLogSink
{
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly string _logDir = HealthState.ResolveDefaultLogDir();
    private readonly object _gate = new();

    public NdjsonRequestLogSink(JsonSerializerOptions jsonOptions)
    {
        _jsonOptions = jsonOptions;
    }

    public bool TryWrite(RequestLogEntry entry)
    {
        try
        {
            var line = JsonSerializer.Serialize(entry, _jsonOptions) + Environment.NewLine;
            var path = Path.Combine(_logDir, $"requests-{entry.TimestampUtc.UtcDateTime:yyyyMMdd}.ndjson");
            lock (_gate)
            {
                Directory.CreateDirectory(_logDir);
                File.AppendAllText(path, line);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}

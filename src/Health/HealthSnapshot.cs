using System.Text.Json.Serialization;

namespace SolsaRex.Service.Health;

/// <summary>
/// The health page's answer: the readout an operator or remote service inspects after the fact.
/// Uptime, WS listening state, resolved paths, printer/queue state, last error, the
/// supported-features surface, and the loaded config's status.
/// </summary>
public sealed record HealthSnapshot(
    [property: JsonPropertyName("service_version")] string ServiceVersion,
    [property: JsonPropertyName("uptime_seconds")] long UptimeSeconds,
    [property: JsonPropertyName("ws_listening")] WsListeningSnapshot WsListening,
    [property: JsonPropertyName("paths")] PathsSnapshot Paths,
    [property: JsonPropertyName("printers")] IReadOnlyList<PrinterSnapshot> Printers,
    [property: JsonPropertyName("queue")] QueueSnapshot Queue,
    [property: JsonPropertyName("last_error")] LastErrorSnapshot LastError,
    [property: JsonPropertyName("features")] FeaturesSnapshot Features,
    [property: JsonPropertyName("config")] ConfigSnapshot Config);

/// <summary>Whether the WS listener is enabled and the endpoints it serves.</summary>
public sealed record WsListeningSnapshot(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("endpoints")] IReadOnlyList<string> Endpoints);

/// <summary>The resolved runtime paths (config file and log directory).</summary>
public sealed record PathsSnapshot(
    [property: JsonPropertyName("config_path")] string ConfigPath,
    [property: JsonPropertyName("log_dir")] string LogDir);

/// <summary>
/// One configured printer in the <c>printers[]</c> array: its logical name, configured and resolved
/// device, and whether that device exists.
/// </summary>
public sealed record PrinterSnapshot(
    [property: JsonPropertyName("logical_name")] string LogicalName,
    [property: JsonPropertyName("configured")] string Configured,
    [property: JsonPropertyName("resolved")] string Resolved,
    [property: JsonPropertyName("exists")] bool Exists);

/// <summary>The current queue state. ActiveJob is null when nothing is running.</summary>
public sealed record QueueSnapshot(
    [property: JsonPropertyName("depth")] int Depth,
    [property: JsonPropertyName("active_job")] ActiveJobSnapshot? ActiveJob,
    [property: JsonPropertyName("last_job")] LastJobSnapshot? LastJob);

/// <summary>The job currently running, if any.</summary>
public sealed record ActiveJobSnapshot(
    [property: JsonPropertyName("job_id")] Guid JobId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("started_at")] DateTime StartedAtUtc);

/*
 * Holds the bridge's live health state in volatile fields and turns it into an immutable
 * HealthSnapshot on request. Other components overwrite it through the setters and the job and
 * error callbacks. Each field is replaced whole rather than changed in place, so a reader sees
 * either the old value or the new one. Separate fields are still read independently of one
 * another. The constructor fills in defaults for the version, config path, log directory and
 * WebView2 runtime probe, and later non-blank setter values can override them. GetReadyState
 * combines whether config loaded, whether any printer exists and whether the queue worker is
 * running.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolsaRex.Service.Config;
using SolsaRex.Service.Printing;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolsaRex.Service.Health;

/// <summary>
/// The result of the most recently finished job; FinishedAtUtc holds the UTC DateTime taken from
/// the offset passed to OnJobFinished.
/// </summary>
public sealed record LastJobSnapshot(
    [property: JsonPropertyName("job_id")] Guid JobId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("finished_at")] DateTime FinishedAtUtc,
    [property: JsonPropertyName("status")] string Status
);

/// <summary>
/// The last recorded error; when set through RecordError, Code and Message are never blank because
/// blank inputs are replaced.
/// </summary>
public sealed record LastErrorSnapshot(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("when")] DateTime WhenUtc
);

public sealed record FeaturesSnapshot(
    [property: JsonPropertyName("webview2_runtime_present")] bool WebView2RuntimePresent
);

/// <summary>
/// Built by the caller of CreateSnapshot, not by HealthState; passing null leaves the config
/// section of the snapshot null.
/// </summary>
public sealed record ConfigSnapshot(
    [property: JsonPropertyName("loaded")] bool Loaded,
    [property: JsonPropertyName("valid")] bool Valid,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("last_reload")] DateTime? LastReloadUtc,
    [property: JsonPropertyName("last_reload_status")] string? LastReloadStatus,
    [property: JsonPropertyName("errors")] IReadOnlyList<string>? Errors
);

public sealed class HealthState
{
    /// <summary>
    /// Captured once in the constructor; uptime is measured from this moment.
    /// </summary>
    private readonly DateTimeOffset _startedAtUtc;
    private readonly string _serviceVersion;

    /// <summary>
    /// Fields are volatile so a reader on another thread sees the latest flag or reference without
    /// locking.
    /// </summary>
    private volatile bool _wsEnabled;
    /// <summary>
    /// Never null: SetWebSocketStatus stores an empty array in place of a null one.
    /// </summary>
    private volatile string[] _wsEndpoints = Array.Empty<string>();

    /// <summary>
    /// Starts as the resolved default; SetConfigStatus only overwrites it with a non-blank path.
    /// </summary>
    private volatile string? _configPath;
    /// <summary>
    /// Never null; the refresh loop replaces the whole array in one assignment instead of editing
    /// entries.
    /// </summary>
    private volatile PrinterSnapshot[] _printers = Array.Empty<PrinterSnapshot>();
    private volatile bool _printQueueWorkerRunning;

    /// <summary>
    /// Feeds only GetReadyState; the snapshot's config section comes from the caller instead.
    /// </summary>
    private volatile bool _configLoadedSuccessfully;

    /// <summary>
    /// Set by OnJobStarted and cleared by OnJobFinished or ClearActiveJob.
    /// </summary>
    private volatile ActiveJobSnapshot? _activeJob;
    private volatile LastJobSnapshot? _lastJob;
    private volatile LastErrorSnapshot? _lastError;

    private volatile string? _logDir;
    private volatile bool _webView2RuntimePresent;

    public HealthState()
    {
        _startedAtUtc = DateTimeOffset.UtcNow;
        _serviceVersion = ResolveServiceVersion();
        _configPath = ResolveDefaultConfigPath();
        _logDir = ResolveDefaultLogDir();
        _webView2RuntimePresent = DetectWebView2RuntimePresent();
    }

    public void SetWebSocketStatus(bool enabled, string[]? endpoints)
    {
        _wsEnabled = enabled;
        _wsEndpoints = endpoints ?? Array.Empty<string>();
    }

    public IReadOnlyList<string> GetWebSocketEndpoints()
    {
        var endpoints = _wsEndpoints;
        // A non-empty array is returned as the stored instance itself, not a copy.
        return endpoints is { Length: > 0 } ? endpoints : Array.Empty<string>();
    }

    public void SetConfigStatus(string? configPath, bool loadedSuccessfully)
    {
        // A blank path keeps the previous or default path, but the loaded flag is updated on every
        // call.
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            _configPath = configPath;
        }

        _configLoadedSuccessfully = loadedSuccessfully;
    }

    public void SetLogDirectory(string? logDir)
    {
        if (!string.IsNullOrWhiteSpace(logDir))
        {
            _logDir = logDir;
        }
    }

    public void SetPrinters(PrinterSnapshot[]? printers)
    {
        _printers = printers ?? Array.Empty<PrinterSnapshot>();
    }

    public void SetPrintQueueWorkerRunning(bool running)
    {
        _printQueueWorkerRunning = running;
    }

    public void SetWebView2RuntimePresent(bool present)
    {
        _webView2RuntimePresent = present;
    }

    public void OnJobStarted(Guid jobId, string role, DateTimeOffset startedAtUtc)
    {
        // The offset is normalised to UTC; for example, 10:00 at +02:00 is stored as 08:00.
        var startedAtUtcValue = startedAtUtc.UtcDateTime;
        _activeJob = new ActiveJobSnapshot(jobId, role, startedAtUtcValue);
    }

    public void OnJobFinished(Guid jobId, string role, DateTimeOffset finishedAtUtc, string status)
    {
        var finishedAtUtcValue = finishedAtUtc.UtcDateTime;
        _lastJob = new LastJobSnapshot(jobId, role, finishedAtUtcValue, status);
        // The active job is cleared only after the last job is written, so a reader may briefly
        // see both set, but never a finished job missing from both.
        _activeJob = null;
    }

    public void RecordError(string code, string message, DateTimeOffset whenUtc)
    {
        // Blank codes and messages are replaced so that a stored error always has readable text.
        if (string.IsNullOrWhiteSpace(code))
        {
            code = "UNKNOWN";
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            message = "Unknown error.";
        }

        _lastError = new LastErrorSnapshot(code, message, whenUtc.UtcDateTime);
    }

    public void ClearLastError()
    {
        _lastError = null;
    }

    public HealthSnapshot CreateSnapshot(int queueDepth, ConfigSnapshot? config = null)
    {
        // Each job and error field is read once here and passed down, so the snapshot uses a
        // single read of each one.
        return CreateSnapshot(queueDepth, _activeJob, _lastJob, _lastError, config);
    }

    private HealthSnapshot CreateSnapshot(
        int queueDepth,
        ActiveJobSnapshot? activeJob,
        LastJobSnapshot? lastJob,
        LastErrorSnapshot? lastError,
        ConfigSnapshot? config)
    {
        var now = DateTimeOffset.UtcNow;
        // Clamped at zero so a clock moved backwards gives 0 rather than a negative uptime; a
        // fractional value such as 90.7 seconds truncates to 90.
        var uptimeSeconds = (long)Math.Max(0d, (now - _startedAtUtc).TotalSeconds);

        var wsListening = new WsListeningSnapshot(_wsEnabled, _wsEndpoints);
        var paths = new PathsSnapshot(_configPath, _logDir);
        var printers = _printers;
        var queue = new QueueSnapshot(queueDepth, activeJob, lastJob);
        var features = new FeaturesSnapshot(_webView2RuntimePresent);

        return new HealthSnapshot(_serviceVersion, uptimeSeconds, wsListening, paths, printers, queue, lastError, features, config);
    }

    public (bool configLoaded, bool printerAvailable, bool queueWorkerRunning) GetReadyState()
    {
        var printers = _printers;
        // At least one printer must have a resolved device; an empty list, or one where nothing
        // resolved, gives false.
        var anyPrinter = printers.Any(p => p.Exists);
        return (_configLoadedSuccessfully, anyPrinter, _printQueueWorkerRunning);
    }

    public ActiveJobSnapshot? GetActiveJob()
    {
        return _activeJob;
    }

    public LastJobSnapshot? GetLastJob()
    {
        return _lastJob;
    }

    public LastErrorSnapshot? GetLastError()
    {
        return _lastError;
    }

    public void ClearActiveJob()
    {
        _activeJob = null;
    }

    private static string ResolveServiceVersion()
    {
        var assembly = typeof(HealthState).Assembly;
        // The informational version is preferred, because it can carry prerelease labels that the
        // assembly version cannot.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var v = informational.Trim();
            var plusIndex = v.IndexOf('+');
            // Build metadata after '+' is dropped, so 1.4.2+abc becomes 1.4.2; a '+' at index 0 is
            // kept, because cutting there would leave an empty string.
            if (plusIndex > 0)
            {
                v = v.Substring(0, plusIndex);
            }
            return v;
        }

        var version = assembly.GetName().Version;
        if (version is not null)
        {
            // Build is -1 when only major and minor are set, so version 2.1 is reported as 2.1.0.
            var build = version.Build < 0 ? 0 : version.Build;
            return $"{version.Major}.{version.Minor}.{build}";
        }

        return "unknown";
    }

    private static string ResolveDefaultConfigPath()
    {
        // An environment variable, when non-blank, overrides the default location.
        var existing = Environment.GetEnvironmentVariable("SOLSAREX_CONFIG_PATH");
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        // Falls back to a config file beside the executable.
        return Path.Combine(AppContext.BaseDirectory, "solsarex.config.json");
    }

    internal static string ResolveDefaultLogDir()
    {
        var existing = Environment.GetEnvironmentVariable("SOLSAREX_REQUEST_LOG_DIR");
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        // Defaults to a folder under machine-wide application data, so the path does not depend on
        // the user account the service runs under.
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(commonAppData, "SolsaRex", "SolsaRex.Service", "Logs");
    }

    /// <summary>
    /// Searches every versioned subfolder under the 32-bit and then the 64-bit program files roots
    /// for the runtime executable. Any exception from the file system ends the probe with false.
    /// </summary>
    private static bool DetectWebView2RuntimePresent()
    {
        try
        {
            var program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrWhiteSpace(program))
            {
                var baseDir = Path.Combine(program, "Microsoft", "EdgeWebView", "Application");
                if (Directory.Exists(baseDir))
                {
                    foreach (var dir in Directory.EnumerateDirectories(baseDir))
                    {
                        var exe = Path.Combine(dir, "msedgewebview2.exe");
                        if (File.Exists(exe))
                        {
                            return true;
                        }
                    }
                }
            }

            // The second root is checked only when the first produced no match.
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrWhiteSpace(programFiles))
            {
                var baseDir = Path.Combine(programFiles, "Microsoft", "EdgeWebView", "Application");
                if (Directory.Exists(baseDir))
                {
                    foreach (var dir in Directory.EnumerateDirectories(baseDir))
                    {
                        var exe = Path.Combine(dir, "msedgewebview2.exe");
                        if (File.Exists(exe))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }
}

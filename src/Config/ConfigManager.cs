/*
 * Loads a JSON printer configuration from a path chosen once at construction, then watches that
 * file and reloads it after a short debounce. Each reload reads the file with retries, then
 * deserializes, normalizes and validates it, and builds an immutable snapshot that is swapped in
 * whole. Readers take that snapshot with Volatile.Read, so every lookup sees either the old config
 * or the new one. A failed load keeps the last good snapshot and records the failure in the
 * runtime status, and it raises a health error only while no good snapshot exists. Saves pass the
 * same checks, write through a temp file and then apply the parsed config directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolsaRex.Service.Health;
using SolsaRex.Service.Printing;

namespace SolsaRex.Service.Config;

public sealed partial class ConfigManager : IHostedService, IDisposable
{
    /// <summary>
    /// Used as the file name in every candidate directory and in the not-found message, and as the
    /// watcher filter when the path has no file name.
    /// </summary>
    private const string DefaultConfigFileName = "solsarex.config.json";
    private const int MaxReloadAttempts = 5;
    /// <summary>
    /// The limit is counted in UTF-8 bytes, not characters: 600,000 characters that each encode to
    /// two bytes make 1,200,000 bytes and are rejected.
    /// </summary>
    private const int MaxConfigBodyBytes = 1_048_576;

    private readonly ILogger<ConfigManager> _logger;
    private readonly IHostEnvironment _hostEnvironment;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly WindowsPrinterLookup _printerLookup;
    private readonly HealthState _healthState;
    /// <summary>
    /// Guards _watcher and _debounceCts, which the watcher callbacks, StartAsync and StopAsync
    /// reach from different threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Allows one disk reload at a time, so a startup load and a watcher reload cannot interleave
    /// their reads and status updates.
    /// </summary>
    private readonly SemaphoreSlim _reloadSemaphore = new(1, 1);

    /// <summary>
    /// Fixed at construction, so a file that later appears at a different candidate location is not
    /// picked up.
    /// </summary>
    private string _configPath;
    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Null until the first config is applied, and afterwards only ever replaced by a freshly built
    /// snapshot.
    /// </summary>
    private ActiveConfigSnapshot? _active;
    /// <summary>
    /// Replaced as a whole record on each update, so a reader always gets one consistent set of
    /// fields.
    /// </summary>
    private ConfigRuntimeSnapshot _runtime;

    public event Action? ConfigApplied;

    public ConfigManager(
        ILogger<ConfigManager> logger,
        IHostEnvironment hostEnvironment,
        JsonSerializerOptions jsonOptions,
        WindowsPrinterLookup printerLookup,
        HealthState healthState)
    {
        _logger = logger;
        _hostEnvironment = hostEnvironment;
        _jsonOptions = jsonOptions;
        _printerLookup = printerLookup;
        _healthState = healthState;
        // When no candidate file exists yet, this falls back to the expected path, so the watcher
        // and saves still have a target where the file can be created.
        _configPath = ResolveConfigPath() ?? ResolveExpectedConfigPath();
        _runtime = new ConfigRuntimeSnapshot(
            Loaded: false,
            Valid: false,
            Path: _configPath,
            LastReloadUtc: null,
            LastReloadStatus: "not_loaded",
            Errors: Array.Empty<string>());
    }

    public ConfigRuntimeSnapshot GetRuntimeSnapshot() => _runtime;

    /// <summary>
    /// Stays true after a later failed reload, because a failure leaves the previous snapshot in
    /// place.
    /// </summary>
    public bool HasValidConfig => Volatile.Read(ref _active) is not null;

    public PrinterConfig? GetReceiptPrinter()
    {
        var snapshot = Volatile.Read(ref _active);
        if (snapshot is null)
        {
            return null;
        }

        // Returns null when receiptPrinter names a printer that is not in the printers list.
        return snapshot.PrintersByName.TryGetValue(snapshot.ReceiptPrinter, out var printer) ? printer : null;
    }

    public PrinterConfig? GetOrderPrinter(string key)
    {
        var snapshot = Volatile.Read(ref _active);
        if (snapshot is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Lookup takes two steps: the trimmed key is matched case-insensitively in orderPrinters,
        // and the printer name it maps to is then looked up in PrintersByName. Example: " Kitchen
        // " matches key "kitchen", which maps to "P2", which returns the P2 entry or null.
        if (!snapshot.OrderPrinters.TryGetValue(key.Trim(), out var printerName) || string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }

        return snapshot.PrintersByName.TryGetValue(printerName, out var printer) ? printer : null;
    }

    public PrinterConfig? GetPrinter(string name)
    {
        var snapshot = Volatile.Read(ref _active);
        if (snapshot is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return snapshot.PrintersByName.TryGetValue(name.Trim(), out var printer) ? printer : null;
    }

    /// <summary>
    /// Lists every named printer in file order, so two entries that differ only by case both appear
    /// here, although only the later one can be found by name.
    /// </summary>
    public IReadOnlyList<PrinterConfig> GetConfiguredPrinters() =>
        Volatile.Read(ref _active)?.Printers ?? Array.Empty<PrinterConfig>();

    public (bool Ok, string Reason) TryGetStatusSummary()
    {
        var runtime = _runtime;
        if (!runtime.Valid)
        {
            // Only the first error is reported. Valid reflects whether a good snapshot is active,
            // so after a good load followed by a bad edit this still returns (true, "ok").
            var reason = runtime.Errors.Count > 0 ? runtime.Errors[0] : "Config is invalid.";
            return (false, reason);
        }

        return (true, "ok");
    }

    public ConfigValidationResult ValidateJson(string json)
    {
        if (json is null)
        {
            return new ConfigValidationResult(false, new[] { "Config body was null." });
        }

        if (Encoding.UTF8.GetByteCount(json) > MaxConfigBodyBytes)
        {
            return new ConfigValidationResult(false, new[] { $"Config body exceeds {MaxConfigBodyBytes} bytes." });
        }

        // Runs the same parse and validation as a save, but discards the config and writes
        // nothing.
        if (!TryParseAndValidate(json, out _, out var errors))
        {
            return new ConfigValidationResult(false, errors);
        }

        return new ConfigValidationResult(true, Array.Empty<string>());
    }

    public async Task<ConfigValidationResult> SaveIfValidAsync(string json, CancellationToken ct)
    {
        if (json is null)
        {
            return new ConfigValidationResult(false, new[] { "Config body was null." });
        }

        if (Encoding.UTF8.GetByteCount(json) > MaxConfigBodyBytes)
        {
            return new ConfigValidationResult(false, new[] { $"Config body exceeds {MaxConfigBodyBytes} bytes." });
        }

        if (!TryParseAndValidate(json, out var cfg, out var errors))
        {
            return new ConfigValidationResult(false, errors);
        }

        try
        {
            // The file is written before the config is applied, so disk and memory agree. The
            // write also raises watcher events, so a debounced reload of the same content can
            // follow.
            WriteConfigAtomically(_configPath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Config save failed path={ConfigPath}", _configPath);
            // This becomes a health error only while no valid config is active.
            RecordConfigErrorIfBlocking("CONFIG_SAVE_FAILED", ex.Message);
            return new ConfigValidationResult(false, new[] { "Failed to write config file: " + ex.Message });
        }

        // Applies the parsed object directly rather than reading the file back.
        await ApplyConfigAsync(_configPath, cfg, "save", ct);
        return new ConfigValidationResult(true, Array.Empty<string>());
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Config path: {ConfigPath}", _configPath);
        // Loads before the watcher exists. A missing or invalid file here leaves _active null and
        // records a blocking health error.
        await ReloadFromDiskAsync("startup", cancellationToken);

        lock (_gate)
        {
            // The ??= keeps a repeated start from creating a second watcher.
            _watcher ??= CreateWatcher(_configPath);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            try { _watcher?.Dispose(); } catch { }
            _watcher = null;
            // Cancelling the pending debounce token also cancels a reload that is waiting on that
            // token, whether it is in the delay, the semaphore wait or the file reads.
            try { _debounceCts?.Cancel(); } catch { }
            _debounceCts?.Dispose();
            _debounceCts = null;
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        try { _watcher?.Dispose(); } catch { }
        _reloadSemaphore.Dispose();
        _debounceCts?.Dispose();
    }

    private FileSystemWatcher? CreateWatcher(string configPath)
    {
        // Watches the containing directory, filtered to the single file name and without
        // subdirectories.
        var directory = Path.GetDirectoryName(configPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = AppContext.BaseDirectory;
        }

        var fileName = Path.GetFileName(configPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = DefaultConfigFileName;
        }

        var watcher = new FileSystemWatcher(directory, fileName)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };

        watcher.Changed += (_, __) => ScheduleReload();
        watcher.Created += (_, __) => ScheduleReload();
        // Renamed and Created are handled because WriteConfigAtomically puts the file in place by
        // replace or move rather than by writing into it.
        watcher.Renamed += (_, __) => ScheduleReload();
        watcher.EnableRaisingEvents = true;

        _logger.LogInformation("Config hot reload watching {ConfigPath}", configPath);
        return watcher;
    }

    private void ScheduleReload()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Each event cancels the previous pending reload and starts a new 500 ms wait. Three
            // events 100 ms apart therefore give one reload, about 500 ms after the last event.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            cts = _debounceCts;
        }

        // Runs fire-and-forget. Cancellation caused by newer events or by StopAsync is ignored,
        // and other exceptions are logged so they do not go unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ReloadDebounce, cts.Token);
                await ReloadFromDiskAsync("watcher", cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unhandled exception during debounced config reload.");
            }
        });
    }

    private async Task ReloadFromDiskAsync(string source, CancellationToken ct)
    {
        // WaitAsync can throw on cancellation before the try block is entered, so Release runs
        // only when the semaphore was actually acquired.
        await _reloadSemaphore.WaitAsync(ct);
        try
        {
            if (!File.Exists(_configPath))
            {
                var reason = $"Config file '{DefaultConfigFileName}' not found at '{_configPath}'.";
                _logger.LogWarning(reason);
                var now = DateTime.UtcNow;
                // Loaded is false only on this path. valid carries over whether a previous
                // snapshot is still active.
                UpdateRuntime(loaded: false, valid: Volatile.Read(ref _active) is not null, path: _configPath, lastReloadUtc: now, lastStatus: "failed", errors: new[] { reason });
                RecordConfigErrorIfBlocking("CONFIG_NOT_FOUND", reason);
                return;
            }

            string json;
            try
            {
                json = await ReadFileWithRetriesAsync(_configPath, ct);
            }
            catch (Exception ex)
            {
                var reason = "Failed to read config file: " + ex.Message;
                _logger.LogWarning(ex, "Config reload failed source={Source} path={ConfigPath}", source, _configPath);
                var now = DateTime.UtcNow;
                UpdateRuntime(loaded: true, valid: Volatile.Read(ref _active) is not null, path: _configPath, lastReloadUtc: now, lastStatus: "failed", errors: new[] { reason });
                RecordConfigErrorIfBlocking("CONFIG_READ_ERROR", reason);
                return;
            }

            if (!TryParseAndValidate(json, out var cfg, out var errors))
            {
                // With five errors, the first three are joined by "; " and followed by " (and 2
                // more)".
                var brief = errors.Length > 0 ? string.Join("; ", errors.Take(3)) + (errors.Length > 3 ? $" (and {errors.Length - 3} more)" : "") : "unknown error";
                _logger.LogWarning(
                    "Config reload FAILED source={Source} path={ConfigPath}. Errors: {Errors}",
                    source,
                    _configPath,
                    brief);
                var now = DateTime.UtcNow;
                UpdateRuntime(loaded: true, valid: Volatile.Read(ref _active) is not null, path: _configPath, lastReloadUtc: now, lastStatus: "failed", errors: errors);
                RecordConfigErrorIfBlocking("CONFIG_INVALID", errors.FirstOrDefault() ?? "Config is invalid.");
                return;
            }

            // Parsing and validation passed, but ApplyConfigAsync still checks the receipt printer
            // and can reject the config.
            await ApplyConfigAsync(_configPath, cfg, source, ct);
        }
        finally
        {
            _reloadSemaphore.Release();
        }
    }

    private async Task ApplyConfigAsync(string configPath, BridgeConfig cfg, string source, CancellationToken ct)
    {
        // Throws when a newer event or StopAsync cancelled the reload before the swap, which
        // leaves the previous snapshot active.
        ct.ThrowIfCancellationRequested();

        // If errors are returned, the snapshot is discarded and the active config is left
        // unchanged.
        var (snapshot, validationErrors) = BuildActiveSnapshot(cfg);
        if (validationErrors.Count > 0)
        {
            var now = DateTime.UtcNow;
            UpdateRuntime(loaded: true, valid: Volatile.Read(ref _active) is not null, path: configPath, lastReloadUtc: now, lastStatus: "failed", errors: validationErrors);
            RecordConfigErrorIfBlocking("CONFIG_INVALID", validationErrors[0]);
            return;
        }

        // The snapshot is published before the runtime update and the health clear, so by the time
        // the status reads ok, lookups already use the new config.
        Interlocked.Exchange(ref _active, snapshot);
        var updated = DateTime.UtcNow;
        UpdateRuntime(loaded: true, valid: true, path: configPath, lastReloadUtc: updated, lastStatus: "ok", errors: Array.Empty<string>());

        // Clear only config-related blocking errors so non-config errors (e.g. printer offline) are preserved.
        var lastError = _healthState.GetLastError();
        if (lastError is not null && lastError.Code.StartsWith("CONFIG_", StringComparison.OrdinalIgnoreCase))
        {
            _healthState.ClearLastError();
        }

        _logger.LogInformation("Config reload OK source={Source} path={ConfigPath}", source, configPath);
        try
        {
            // Runs on the caller's thread: the watcher's thread-pool task, or the save caller.
            // Handler exceptions are logged at Debug and swallowed, so a subscriber cannot turn a
            // successful apply into a failure.
            ConfigApplied?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ConfigApplied handler threw.");
        }
        await Task.CompletedTask;
    }

    private static void WriteConfigAtomically(string path, string json)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = AppContext.BaseDirectory;
        }

        Directory.CreateDirectory(directory);
        // The temp file sits in the same directory with a unique name, so the replace or move
        // stays within one folder and the name does not match the watcher filter.
        var tempPath = Path.Combine(directory, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(tempPath, json, new UTF8Encoding(false));

        try
        {
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead.
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        finally
        {
            // Deletes a temp file left behind when the replace or move threw. Cleanup errors are
            // ignored so the original exception propagates.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }

    private async Task<string> ReadFileWithRetriesAsync(string path, CancellationToken ct)
    {
        Exception? last = null;
        // Up to five attempts, 200 ms apart: four delays, about 800 ms of waiting, after which the
        // last exception is rethrown.
        for (var attempt = 1; attempt <= MaxReloadAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.ReadWrite lets the file open while another process still has it open
                // for writing. A leading UTF-8 byte-order mark is dropped.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var ms = new MemoryStream();
                await fs.CopyToAsync(ms, ct);
                return Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF');
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                last = ex;
                if (attempt < MaxReloadAttempts)
                {
                    await Task.Delay(ReloadRetryDelay, ct);
                }
            }
        }

        // Every loop pass either returns or sets last, so the fallback only satisfies nullability.
        throw last ?? new IOException("Failed to read config file.");
    }

    private bool TryParseAndValidate(string json, out BridgeConfig cfg, out string[] errors)
    {
        // Assigned first so the failure paths can return without a parsed config.
        cfg = new BridgeConfig();
        BridgeConfig? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<BridgeConfig>(json, _jsonOptions);
        }
        catch (JsonException ex)
        {
            errors = new[] { "Invalid JSON: " + ex.Message };
            return false;
        }
        catch (Exception ex)
        {
            errors = new[] { "Failed to parse config JSON: " + ex.Message };
            return false;
        }

        // A JSON literal null deserializes to a null object and ends up here.
        if (parsed is null)
        {
            errors = new[] { "Config JSON was empty or invalid." };
            return false;
        }

        cfg = NormalizeConfig(parsed);
        var errs = ValidateConfig(cfg);
        errors = errs.ToArray();
        // Succeeds exactly when ValidateConfig returns no errors.
        return errs.Count == 0;
    }

    /// <summary>
    /// Replaces null fields with empty values so later code can enumerate and trim without null
    /// checks. It mutates and returns the same instance.
    /// </summary>
    private static BridgeConfig NormalizeConfig(BridgeConfig cfg)
    {
        cfg.ReceiptPrinter ??= string.Empty;
        cfg.OrderPrinters ??= new Dictionary<string, string>();
        cfg.Printers ??= new List<PrinterConfig>();

        return cfg;
    }

    private static (ActiveConfigSnapshot Snapshot, List<string> ValidationErrors) BuildActiveSnapshot(BridgeConfig cfg)
    {
        var errors = new List<string>();
        var receiptPrinter = (cfg.ReceiptPrinter ?? string.Empty).Trim();
        // A whitespace-only name counts as missing, the same as an empty one.
        if (string.IsNullOrWhiteSpace(receiptPrinter))
        {
            errors.Add("Missing required field 'receiptPrinter'.");
        }

        // Deduplicate printers case-insensitively by Name (last wins).
        var printersByName = new Dictionary<string, PrinterConfig>(StringComparer.OrdinalIgnoreCase);
        var configuredPrinters = new List<PrinterConfig>(cfg.Printers.Count);

        foreach (var printer in cfg.Printers)
        {
            // Null or unnamed entries are skipped entirely, so they appear neither in the lookup
            // nor in the Printers list.
            if (printer is null || string.IsNullOrWhiteSpace(printer.Name))
            {
                continue;
            }

            // The key is trimmed, but the stored PrinterConfig keeps its original Name.
            printersByName[printer.Name.Trim()] = printer;
            configuredPrinters.Add(printer);
        }

        // Normalize order printers case-insensitively by key (last wins) and trim values.
        var orderPrinters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in cfg.OrderPrinters)
        {
            // Entries with a blank key or a blank printer name are dropped, so GetOrderPrinter
            // returns null for them.
            if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
            {
                continue;
            }

            orderPrinters[pair.Key.Trim()] = pair.Value.Trim();
        }

        // The snapshot returned on this path has an empty receipt name and is ignored by the
        // caller.
        if (errors.Count > 0)
        {
            return (
                new ActiveConfigSnapshot(
                    ReceiptPrinter: string.Empty,
                    OrderPrinters: orderPrinters,
                    PrintersByName: printersByName,
                    Printers: configuredPrinters),
                errors);
        }

        return (
            new ActiveConfigSnapshot(
                ReceiptPrinter: receiptPrinter,
                OrderPrinters: orderPrinters,
                PrintersByName: printersByName,
                Printers: configuredPrinters),
            errors);
    }

    private void UpdateRuntime(
        bool loaded,
        bool valid,
        string path,
        DateTime? lastReloadUtc,
        string lastStatus,
        IReadOnlyList<string> errors)
    {
        _runtime = new ConfigRuntimeSnapshot(
            Loaded: loaded,
            Valid: valid,
            Path: path,
            LastReloadUtc: lastReloadUtc,
            LastReloadStatus: lastStatus,
            Errors: errors is string[] arr ? arr : errors.ToArray());
    }

    /// <summary>
    /// Records only while no good config is active. After that, failures are kept in the runtime
    /// status without marking health.
    /// </summary>
    private void RecordConfigErrorIfBlocking(string code, string message)
    {
        var active = Volatile.Read(ref _active);
        if (active is not null)
        {
            return;
        }

        _healthState.RecordError(code, message, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Tries ProcessPath first, then the main module's file name, then AppContext.BaseDirectory.
    /// Exceptions from reading the main module are swallowed.
    /// </summary>
    private static string GetExecutableDirectory()
    {
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            var directory = Path.GetDirectoryName(exePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                return directory;
            }
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            var mainModule = process.MainModule;
            if (!string.IsNullOrWhiteSpace(mainModule?.FileName))
            {
                var directory = Path.GetDirectoryName(mainModule.FileName);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    return directory;
                }
            }
        }
        catch
        {
        }

        return AppContext.BaseDirectory;
    }

    private string? ResolveConfigPath()
    {
        // 1. Explicit environment variable wins when the file it names exists.
        var overridePath = Environment.GetEnvironmentVariable("SOLSAREX_CONFIG_PATH");
        // An override that is set but names no existing file is not used here, but
        // ResolveExpectedConfigPath still returns it when no candidate exists.
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
        {
            return overridePath;
        }

        // 2. Prefer the directory the service binary actually lives in (exe-dir).
        //    AppContext.BaseDirectory and Directory.GetCurrentDirectory() can both be wrong when
        //    the service is started via the Services Control Manager (cwd = C:\Windows\system32).
        var exeDir = GetExecutableDirectory();
        var candidates = new[]
        {
            Path.Combine(exeDir, DefaultConfigFileName),                                              // exe-dir (most reliable)
            Path.Combine(AppContext.BaseDirectory, DefaultConfigFileName),                            // AppContext.BaseDirectory
            Path.Combine(Directory.GetCurrentDirectory(), DefaultConfigFileName),                     // cwd
            Path.Combine(_hostEnvironment.ContentRootPath, DefaultConfigFileName)                     // content root
        };

        // The first existing candidate in the listed order wins, and the result is null when none
        // exist.
        return candidates.FirstOrDefault(File.Exists);
    }

    private static string ResolveExpectedConfigPath()
    {
        var overridePath = Environment.GetEnvironmentVariable("SOLSAREX_CONFIG_PATH");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        return Path.Combine(GetExecutableDirectory(), DefaultConfigFileName);
    }

    private static readonly TimeSpan ReloadDebounce = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ReloadRetryDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// An immutable view built on each apply. It holds the trimmed receipt name and
    /// case-insensitive dictionaries.
    /// </summary>
    private sealed record ActiveConfigSnapshot(
        string ReceiptPrinter,
        IReadOnlyDictionary<string, string> OrderPrinters,
        IReadOnlyDictionary<string, PrinterConfig> PrintersByName,
        IReadOnlyList<PrinterConfig> Printers
    );
}

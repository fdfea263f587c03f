/*
 * Loads the bridge settings file once, either lazily or through an explicit Load call, and answers
 * printer lookups from dictionaries rebuilt after each load. Current, GetReceiptPrinter,
 * GetOrderPrinter and GetPrinter all call EnsureLoaded first, so the first access triggers the
 * file search and parse under a lock. A receipt or order category resolves to a printer name,
 * which then resolves through the printers-by-name table, and both steps ignore case. A missing or
 * unreadable file yields an empty config, and LoadStatus records an error code instead of an
 * exception being thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolsaRex.Service.Config;

public sealed class ConfigLoader
{
    private const string DefaultConfigFileName = "solsarex.config.json";
    private readonly ILogger<ConfigLoader> _logger;
    private readonly IHostEnvironment _hostEnvironment;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly object _gate = new();

    private bool _loaded;
    /// <summary>
    /// Volatile because LoadStatus reads this reference without taking the lock, so readers see the
    /// latest status record.
    /// </summary>
    private volatile ConfigLoadStatus _loadStatus;
    private BridgeConfig _config = new();
    private Dictionary<string, string> _orderPrinters = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, PrinterConfig> _printersByName = new(StringComparer.OrdinalIgnoreCase);

    public ConfigLoader(ILogger<ConfigLoader> logger, IHostEnvironment hostEnvironment, JsonSerializerOptions jsonOptions)
    {
        _logger = logger;
        _hostEnvironment = hostEnvironment;
        _jsonOptions = jsonOptions;
        var expected = ResolveExpectedConfigPath();
        // Until Load runs, the status points at the expected path and reports CONFIG_NOT_LOADED.
        _loadStatus = new ConfigLoadStatus(
            ConfigPath: expected,
            FileFound: false,
            LoadedSuccessfully: false,
            ErrorCode: "CONFIG_NOT_LOADED",
            ErrorMessage: "Config has not been loaded yet.");
    }

    public BridgeConfig Current
    {
        get
        {
            EnsureLoaded();
            return _config;
        }
    }

    public ConfigLoadStatus LoadStatus => _loadStatus;

    public void Load()
    {
        lock (_gate)
        {
            // Once _loaded is set, later calls return at once, so the file is never reread after
            // the first load, even if it changed.
            if (_loaded)
            {
                return;
            }

            var configPath = ResolveConfigPath();
            if (configPath is null)
            {
                _logger.LogWarning("Config file '{FileName}' not found. Service will start with an empty config.", DefaultConfigFileName);
                _config = new BridgeConfig();
                RebuildLookups();
                _loaded = true;
                // No file exists here, so the status reports the expected path, which is the
                // override or the base-directory default.
                _loadStatus = new ConfigLoadStatus(
                    ConfigPath: ResolveExpectedConfigPath(),
                    FileFound: false,
                    LoadedSuccessfully: false,
                    ErrorCode: "CONFIG_NOT_FOUND",
                    ErrorMessage: $"Config file '{DefaultConfigFileName}' not found.");
                return;
            }

            try
            {
                var json = File.ReadAllText(configPath);
                // Deserialize returns null when the file holds the JSON literal null, and an empty
                // config replaces it.
                var loaded = JsonSerializer.Deserialize<BridgeConfig>(json, _jsonOptions) ?? new BridgeConfig();
                _config = loaded;
                RebuildLookups();
                _loaded = true;
                _logger.LogInformation("Loaded config from {ConfigPath}.", configPath);
                _loadStatus = new ConfigLoadStatus(
                    ConfigPath: configPath,
                    FileFound: true,
                    LoadedSuccessfully: true,
                    ErrorCode: null,
                    ErrorMessage: null);
            }
            catch (Exception ex)
            {
                // Any read or parse exception lands here, so FileFound stays true because the path
                // existed, and the exception message becomes ErrorMessage.
                _logger.LogError(ex, "Failed to load config from {ConfigPath}. Service will start with an empty config.", configPath);
                _config = new BridgeConfig();
                RebuildLookups();
                _loaded = true;
                _loadStatus = new ConfigLoadStatus(
                    ConfigPath: configPath,
                    FileFound: true,
                    LoadedSuccessfully: false,
                    ErrorCode: "CONFIG_PARSE_ERROR",
                    ErrorMessage: ex.Message);
            }
        }
    }

    public PrinterConfig? GetReceiptPrinter()
    {
        EnsureLoaded();

        // A blank receipt printer name means none is configured, so no lookup is attempted.
        if (string.IsNullOrWhiteSpace(_config.ReceiptPrinter))
        {
            return null;
        }

        return GetPrinter(_config.ReceiptPrinter);
    }

    public PrinterConfig? GetOrderPrinter(string key)
    {
        EnsureLoaded();

        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // For example, with OrderPrinters {"Kitchen":"Grill"} and a printer named "grill",
        // GetOrderPrinter("KITCHEN") returns that printer because both lookups ignore case.
        if (!_orderPrinters.TryGetValue(key, out var printerName) || string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }

        return GetPrinter(printerName);
    }

    public PrinterConfig? GetPrinter(string name)
    {
        EnsureLoaded();

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return _printersByName.TryGetValue(name, out var printer) ? printer : null;
    }

    private void EnsureLoaded()
    {
        // This check runs outside the lock, and Load repeats it under the lock, so concurrent
        // first callers load only once.
        if (_loaded)
        {
            return;
        }

        Load();
    }

    private string? ResolveConfigPath()
    {
        var overridePath = Environment.GetEnvironmentVariable("SOLSAREX_CONFIG_PATH");
        // The override path wins only if its file exists; otherwise the search falls through to
        // the candidates.
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
        {
            return overridePath;
        }

        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, DefaultConfigFileName),
            Path.Combine(Directory.GetCurrentDirectory(), DefaultConfigFileName),
            Path.Combine(_hostEnvironment.ContentRootPath, DefaultConfigFileName)
        };

        // Candidates are tried in order (base directory, current directory, content root), and the
        // first existing file wins.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// This method checks no file and never consults the current directory or the content root, so
    /// it serves only to report a path in the status.
    /// </summary>
    private static string ResolveExpectedConfigPath()
    {
        var overridePath = Environment.GetEnvironmentVariable("SOLSAREX_CONFIG_PATH");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        return Path.Combine(AppContext.BaseDirectory, DefaultConfigFileName);
    }

    private void RebuildLookups()
    {
        _orderPrinters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_config.OrderPrinters is not null)
        {
            foreach (var kvp in _config.OrderPrinters)
            {
                // Entries with a blank key or a blank value are dropped, and a later key equal to
                // an earlier one apart from case overwrites it.
                if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                {
                    continue;
                }

                _orderPrinters[kvp.Key] = kvp.Value;
            }
        }

        _printersByName = new Dictionary<string, PrinterConfig>(StringComparer.OrdinalIgnoreCase);
        if (_config.Printers is not null)
        {
            foreach (var printer in _config.Printers)
            {
                if (printer is null || string.IsNullOrWhiteSpace(printer.Name))
                {
                    continue;
                }

                // When printer names differ only in case, the last one in the list wins.
                _printersByName[printer.Name] = printer;
            }
        }
    }

    /// <summary>
    /// ErrorCode is null only after a successful load; otherwise it is CONFIG_NOT_LOADED,
    /// CONFIG_NOT_FOUND or CONFIG_PARSE_ERROR.
    /// </summary>
    public sealed record ConfigLoadStatus(
        string ConfigPath,
        bool FileFound,
        bool LoadedSuccessfully,
        string? ErrorCode,
        string? ErrorMessage);
}

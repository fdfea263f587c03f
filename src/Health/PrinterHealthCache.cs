/*
 * Keeps the printers section of HealthState current by rebuilding it from configuration and the
 * printer lookup at start-up, then every 15 seconds. Each refresh maps the configured printers to
 * snapshots, marking one as existing when its device name resolves. It then replaces the whole
 * array in a single SetPrinters call. A failed refresh is logged and leaves the previous array in
 * place.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolsaRex.Service.Config;
using SolsaRex.Service.Printing;

namespace SolsaRex.Service.Health;

public sealed class PrinterHealthCache : BackgroundService
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(15);

    private readonly ILogger<PrinterHealthCache> _logger;
    private readonly ConfigManager _configManager;
    private readonly WindowsPrinterLookup _printerLookup;
    private readonly HealthState _healthState;

    public PrinterHealthCache(
        ILogger<PrinterHealthCache> logger,
        ConfigManager configManager,
        WindowsPrinterLookup printerLookup,
        HealthState healthState)
    {
        _logger = logger;
        _configManager = configManager;
        _printerLookup = printerLookup;
        _healthState = healthState;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Refreshes at once so readiness reflects the printers before the first tick.
        await RefreshAsync(stoppingToken);

        using var timer = new PeriodicTimer(RefreshInterval);
        // Cancelling the token makes the wait throw OperationCanceledException, which ends the
        // loop when the host stops.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            await RefreshAsync(stoppingToken);
        }
    }

    private Task RefreshAsync(CancellationToken ct)
    {
        try
        {
            var configured = _configManager.GetConfiguredPrinters();
            var result = new List<PrinterSnapshot>(configured.Count);
            foreach (var printer in configured)
            {
                // Entries without a name are left out of the snapshot entirely.
                if (printer is null || string.IsNullOrWhiteSpace(printer.Name))
                {
                    continue;
                }

                var configuredDevice = printer.Device?.Trim() ?? string.Empty;
                // A blank device is never looked up and counts as not existing.
                var resolved = string.IsNullOrWhiteSpace(configuredDevice)
                    ? null
                    : _printerLookup.TryResolvePrinterName(configuredDevice);
                var exists = !string.IsNullOrWhiteSpace(resolved);

                result.Add(new PrinterSnapshot(
                    LogicalName: printer.Name.Trim(),
                    Configured: configuredDevice,
                    Resolved: resolved,
                    Exists: exists));
            }

            // Published only after the whole list is built, so readers never see a half-filled
            // array.
            _healthState.SetPrinters(result.ToArray());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The warning is logged and the loop continues, so the next tick tries again.
            _logger.LogWarning(ex, "Failed to refresh printer health cache.");
        }

        return Task.CompletedTask;
    }
}

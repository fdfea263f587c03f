/*
 * Answers the health and readiness pages. The snapshot is HealthState's, with the queue depth and
 * the config manager's runtime status as its config section. Ready means the config loaded, a
 * configured printer resolves, the print queue worker runs and the listener is up.
 */
using SolsaRex.Service.Config;
using SolsaRex.Service.Printing;

namespace SolsaRex.Service.Health;

public sealed class HealthService
{
    private readonly HealthState _healthState;
    private readonly ConfigManager _configManager;
    private readonly PrintJobQueue _printJobQueue;

    public HealthService(HealthState healthState, ConfigManager configManager, PrintJobQueue printJobQueue)
    {
        _healthState = healthState;
        _configManager = configManager;
        _printJobQueue = printJobQueue;
        // Each applied config is a successful load; a failed reload keeps the last good one.
        _configManager.ConfigApplied += () =>
            _healthState.SetConfigStatus(_configManager.GetRuntimeSnapshot().Path, loadedSuccessfully: true);
    }

    public HealthSnapshot GetSnapshot()
    {
        var runtime = _configManager.GetRuntimeSnapshot();
        var config = new ConfigSnapshot(
            runtime.Loaded,
            runtime.Valid,
            runtime.Path,
            runtime.LastReloadUtc,
            runtime.LastReloadStatus,
            runtime.Errors);
        return _healthState.CreateSnapshot(_printJobQueue.Depth, config);
    }

    public bool IsReady()
    {
        var (configLoaded, printerAvailable, queueWorkerRunning) = _healthState.GetReadyState();
        return configLoaded && printerAvailable && queueWorkerRunning && GetSnapshot().WsListening.Enabled;
    }
}

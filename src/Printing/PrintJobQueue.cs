/*
 * Keeps one bounded channel per normalized role, created on that role's first enqueue, plus a
 * single depth counter shared by all roles. Producers call TryEnqueue. A consumer gets a role's
 * reader from TryGetReader and must call MarkDequeued once per job it takes, or Depth drifts
 * upward. RoleAdded fires once per newly created role so a listener can start draining it.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace SolsaRex.Service.Printing;

/// <summary>
/// Holds pending print jobs in a role-scoped bounded queue.
/// </summary>
public sealed class PrintJobQueue
{
  private const int PerRoleCapacity = 200;
  /// <summary>
  /// Incremented only after a successful write and decremented only through MarkDequeued.
  /// </summary>
  private int _depth;

  public event Action<string>? RoleAdded;

  public bool TryEnqueue(PrintJob job)
  {
    // A null or blank role becomes "DEFAULT"; any other role is trimmed and uppercased, so " kot "
    // and "KOT" share a channel.
    var role = NormalizeRole(job.Role);
    var ch = GetOrCreateChannel(role);
    // TryWrite never waits. When a role already holds 200 pending jobs it returns false, and the
    // job is rejected instead of blocking the caller.
    if (!ch.Writer.TryWrite(job))
      return false;

    Interlocked.Increment(ref _depth);
    return true;
  }

  /// <summary>
  /// Clamped at zero so extra MarkDequeued calls never show a negative depth.
  /// </summary>
  public int Depth => Math.Max(0, Volatile.Read(ref _depth));

  public IReadOnlyCollection<string> Roles => _channels.Keys.ToArray();

  public ChannelReader<PrintJob>? TryGetReader(string role)
  {
    // Returns null for a role that has never been enqueued, because channels are only created by
    // TryEnqueue.
    return _channels.TryGetValue(NormalizeRole(role), out var ch) ? ch.Reader : null;
  }

  internal void MarkDequeued() => Interlocked.Decrement(ref _depth);

  private Channel<PrintJob> GetOrCreateChannel(string role)
  {
    if (_channels.TryGetValue(role, out var existing))
      return existing;

    var created = Channel.CreateBounded<PrintJob>(new BoundedChannelOptions(PerRoleCapacity)
    {
      FullMode = BoundedChannelFullMode.Wait,
      SingleReader = true,
      SingleWriter = false,
    });

    // Two concurrent first writers may each build a channel. Only the TryAdd winner fires
    // RoleAdded; the loser returns the stored channel and discards its own.
    if (_channels.TryAdd(role, created))
    {
      try { RoleAdded?.Invoke(role); } catch { /* A listener that throws does not stop the queue. */ }
      return created;
    }

    return _channels[role];
  }

  private static string NormalizeRole(string? role)
    => string.IsNullOrWhiteSpace(role) ? "DEFAULT" : role.Trim().ToUpperInvariant();

  /// <summary>
  /// Keys are already uppercased by NormalizeRole, so the case-insensitive comparer only matters
  /// for direct lookups.
  /// </summary>
  private readonly ConcurrentDictionary<string, Channel<PrintJob>> _channels = new(StringComparer.OrdinalIgnoreCase);

  public sealed record PrintJob(
    Guid JobId,
    DateTimeOffset EnqueuedAtUtc,
    string Role,
    string Summary,
    Func<CancellationToken, Task> ExecuteAsync,
    string? PreviewText = null,
    string? DeltaPreviewText = null,
    string? FullPreviewText = null,
    TaskCompletionSource<bool>? WhenDone = null,
    PrintModePreference DefaultPrintMode = PrintModePreference.ConfigDefault,
    Func<CancellationToken, Task>? ExecuteDeltaAsync = null,
    Func<CancellationToken, Task>? ExecuteFullAsync = null);
}

/*
 * Contract for writing request log entries, where TryWrite returns whether the write succeeded.
 */
namespace SolsaRex.Service.Logging;

public interface IRequestLogSink
{
    bool TryWrite(RequestLogEntry entry);
}

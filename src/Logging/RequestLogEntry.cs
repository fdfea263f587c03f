/*
 * One line of the request log: when a WebSocket message arrived, over which connection and from
 * where, what type and id it carried, whether it parsed, its raw text and any dispatch error.
 */
namespace SolsaRex.Service.Logging;

public sealed class RequestLogEntry
{
    public DateTimeOffset TimestampUtc { get; set; }
    public Guid ConnectionId { get; set; }
    public string RemoteEndPoint { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string? RequestId { get; set; }
    public bool Parsed { get; set; }
    public string Raw { get; set; } = string.Empty;
    public string? Error { get; set; }
}

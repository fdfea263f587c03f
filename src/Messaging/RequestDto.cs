/*
 * One request from the POS: its type, the optional id that the response echoes, the origin of the
 * connection it came over, and its payload as sent.
 */
using System.Text.Json;

namespace SolsaRex.Service.Messaging;

public sealed class RequestDto
{
    public string? Type { get; set; }
    public string? RequestId { get; set; }
    public string? SourceOrigin { get; set; }
    public JsonElement Payload { get; set; }
}

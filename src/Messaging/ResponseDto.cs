/*
 * The answer to one request: whether it succeeded, a message, optional data and the request's id.
 */
namespace SolsaRex.Service.Messaging;

public sealed class ResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public object? Data { get; set; }
    public string? RequestId { get; set; }
}

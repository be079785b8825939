using System.Text.Json.Serialization;

namespace ValreDor.Models;

/// <summary>
/// Every non-2xx response from this service uses this camelCase
/// { error, message, correlationId } shape.
/// </summary>
public sealed class ErrorResponse
{
    /// <summary>
    /// The attribute fixes the wire name, so renaming the property or changing the serializer
    /// naming policy leaves the JSON unchanged.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; }

    [JsonPropertyName("message")]
    public string Message { get; }

    [JsonPropertyName("correlationId")]
    public string CorrelationId { get; }

    /// <summary>
    /// Values are not checked, and the get-only properties keep them fixed after construction.
    /// </summary>
    public ErrorResponse(string error, string message, string correlationId)
    {
        Error = error;
        Message = message;
        CorrelationId = correlationId;
    }
}

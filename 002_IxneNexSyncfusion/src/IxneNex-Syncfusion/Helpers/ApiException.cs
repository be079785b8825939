using Microsoft.AspNetCore.Http;

namespace ValreDor.Helpers;

/// <summary>
/// Controlled-error carrier with a machine-readable <see cref="Code"/>
/// and the HTTP <see cref="StatusCode"/> to report.
///
/// Use <see cref="StatusCode"/>=400 for controlled caller/business errors and
/// <see cref="StatusCode"/>=500 for unexpected internal failures.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Stable machine-readable error code surfaced in the JSON error body.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// HTTP status written for this exception (400 or 500 in this service).
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// Any status value is accepted here. The factories below fix each code to its status.
    /// </summary>
    public ApiException(string code, int statusCode, string message)
        : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    /// <summary>
    /// The caller-error factories map to 400 and INTERNAL_ERROR to 500. The message becomes
    /// Exception.Message.
    /// </summary>
    public static ApiException MissingField(string message)
        => new("MISSING_FIELD", StatusCodes.Status400BadRequest, message);

    public static ApiException InvalidTemplate(string message)
        => new("INVALID_TEMPLATE", StatusCodes.Status400BadRequest, message);

    public static ApiException InvalidRowData(string message)
        => new("INVALID_ROW_DATA", StatusCodes.Status400BadRequest, message);

    public static ApiException UnsupportedFormat(string message)
        => new("UNSUPPORTED_FORMAT", StatusCodes.Status400BadRequest, message);

    public static ApiException InternalError(string message)
        => new("INTERNAL_ERROR", StatusCodes.Status500InternalServerError, message);
}

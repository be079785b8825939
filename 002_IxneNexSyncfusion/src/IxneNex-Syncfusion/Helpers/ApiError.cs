using ValreDor.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ValreDor.Helpers;

/// <summary>
/// Shared non-2xx response builder. Produces the camelCase
/// { error, message, correlationId } body.
///
/// Use <see cref="BadRequest"/> for controlled 4xx errors and
/// <see cref="InternalServerError"/> for 5xx failures. <see cref="Build"/> is the
/// serialization point both helpers share.
/// </summary>
public static class ApiError
{
    /// <summary>
    /// Status 400 is below the 500 threshold in Log, so these responses are logged as warnings.
    /// </summary>
    public static ObjectResult BadRequest(
        HttpContext ctx,
        ILogger logger,
        string code,
        string message)
    {
        return Build(ctx, logger, StatusCodes.Status400BadRequest, code, message);
    }

    public static ObjectResult InternalServerError(
        HttpContext ctx,
        ILogger logger,
        string code,
        string message)
    {
        return Build(ctx, logger, StatusCodes.Status500InternalServerError, code, message);
    }

    /// <summary>
    /// Shared serializer: the { error, message, correlationId } point.
    /// Status <c>&gt;=500</c> logs as error, otherwise as warning.
    /// </summary>
    public static ObjectResult Build(
        HttpContext ctx,
        ILogger logger,
        int statusCode,
        string code,
        string message)
    {
        // One id feeds both the body and the log line, so an id a client reports can be matched to
        // the server log entry.
        var correlationId = GetCorrelationId(ctx);
        var body = new ErrorResponse(code, message, correlationId);

        Log(logger, statusCode, code, message, correlationId, exception: null);

        return BuildResult(body, statusCode);
    }

    /// <summary>
    /// Build the error response from a caught exception. Never echoes exception
    /// text in the body; the exception is logged server-side only.
    /// </summary>
    public static ObjectResult BuildFromException(
        HttpContext ctx,
        ILogger logger,
        int statusCode,
        string code,
        string message,
        Exception exception)
    {
        var correlationId = GetCorrelationId(ctx);
        var body = new ErrorResponse(code, message, correlationId);

        // The exception goes only to the logger. The body carries just the caller-supplied code
        // and message.
        Log(logger, statusCode, code, message, correlationId, exception);

        return BuildResult(body, statusCode);
    }

    /// <summary>
    /// Correlation id: prefer HttpContext.TraceIdentifier, fall back to
    /// Activity.Current?.Id, then a random GUID.
    /// </summary>
    public static string GetCorrelationId(HttpContext ctx)
    {
        // ctx may be null. An empty TraceIdentifier falls through to the Activity id, then to a
        // GUID, so the result is never null or empty.
        var traceId = ctx?.TraceIdentifier;
        if (!string.IsNullOrEmpty(traceId))
        {
            return traceId;
        }

        var activityId = System.Diagnostics.Activity.Current?.Id;
        if (!string.IsNullOrEmpty(activityId))
        {
            return activityId;
        }

        // A random GUID matches only the single log line written for this response.
        return Guid.NewGuid().ToString();
    }

    private static ObjectResult BuildResult(ErrorResponse body, int statusCode)
    {
        // Limiting ContentTypes to application/json stops content negotiation from choosing
        // another output formatter.
        return new ObjectResult(body)
        {
            StatusCode = statusCode,
            ContentTypes = new Microsoft.AspNetCore.Mvc.Formatters.MediaTypeCollection
            {
                "application/json"
            }
        };
    }

    private static void Log(
        ILogger logger,
        int statusCode,
        string code,
        string message,
        string correlationId,
        Exception? exception)
    {
        // Statuses of 500 and above log as errors. Anything lower, such as a 404 passed to Build,
        // logs as a warning.
        if (statusCode >= StatusCodes.Status500InternalServerError)
        {
            if (exception != null)
            {
                logger.LogError(
                    exception,
                    "API {Status} {ErrorCode} (correlationId={CorrelationId}): {Message}",
                    statusCode, code, correlationId, message);
            }
            else
            {
                logger.LogError(
                    "API {Status} {ErrorCode} (correlationId={CorrelationId}): {Message}",
                    statusCode, code, correlationId, message);
            }
            // Returning here keeps a 5xx from also being logged as a warning.
            return;
        }

        if (exception != null)
        {
            logger.LogWarning(
                exception,
                "API {Status} {ErrorCode} (correlationId={CorrelationId}): {Message}",
                statusCode, code, correlationId, message);
        }
        else
        {
            logger.LogWarning(
                "API {Status} {ErrorCode} (correlationId={CorrelationId}): {Message}",
                statusCode, code, correlationId, message);
        }
    }
}

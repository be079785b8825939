using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ValreDor.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValreDor.Helpers;

/// <summary>
/// Shared-secret gate for the local engine. The caller sends the key as X-Sidecar-Key; this
/// middleware rejects every request without a valid key, except the GET/HEAD /alive health check.
///
/// When no key is configured the middleware allows everything. Rejections carry the project's
/// error-response envelope (UNAUTHORIZED) with HTTP 401.
/// </summary>
public sealed class SidecarKeyMiddleware
{
    public const string HeaderName = "X-Sidecar-Key";
    public const string ConfigKey = "SIDECAR_KEY";

    private readonly RequestDelegate _next;
    private readonly ILogger<SidecarKeyMiddleware> _logger;
    private readonly byte[]? _expectedHash;

    public SidecarKeyMiddleware(RequestDelegate next, string? expectedKey,
        ILogger<SidecarKeyMiddleware> logger)
    {
        _next = next;
        _logger = logger;
        string? key = expectedKey?.Trim();
        _expectedHash = string.IsNullOrEmpty(key) ? null : Hash(key);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (_expectedHash is null || IsHealthCheck(context.Request) || HasValidKey(context.Request.Headers[HeaderName]))
        {
            await _next(context);
            return;
        }

        string? correlationId = ApiError.GetCorrelationId(context);
        _logger.LogWarning(
            "API 401 UNAUTHORIZED (correlationId={CorrelationId}): {Method} {Path} without a valid {Header}",
            correlationId, context.Request.Method, context.Request.Path.Value, HeaderName);
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.ContentType = "application/json; charset=utf-8";
        await System.Text.Json.JsonSerializer.SerializeAsync(context.Response.Body,
            new ErrorResponse(
                error: "UNAUTHORIZED",
                message: "Missing or invalid X-Sidecar-Key header.",
                correlationId: correlationId));
    }

    /// <summary>
    /// The startup authentication policy as a pure function: refuse to start when no key is
    /// configured, outside development, unless the bind host is loopback-only.
    /// </summary>
    public static bool MustRefuseToStart(string? configuredKey, string? bindHost, bool isDevelopment)
    {
        if (!string.IsNullOrWhiteSpace(configuredKey) || isDevelopment) return false;
        // A key-less engine bound only to the loopback accepts no network callers.
        return !IsLoopbackOnly(bindHost);
    }

    /// <summary>
    /// True when <paramref name="bindHost"/> (surrounding brackets ignored) is <c>localhost</c> or a
    /// loopback IP address. An empty binding or any other host is not loopback-only.
    /// </summary>
    private static bool IsLoopbackOnly(string? bindHost)
    {
        if (string.IsNullOrWhiteSpace(bindHost)) return false; // an empty binding never constrains
        string host = bindHost.Trim().Trim('[', ']');
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host, out IPAddress? address) && IPAddress.IsLoopback(address);
    }

    // The only key-exempt route: a GET or HEAD of /alive (case-insensitive, trailing slash ignored).
    private static bool IsHealthCheck(HttpRequest request)
    {
        if (!(HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method))) return false;
        string? path = request.Path.Value?.TrimEnd('/');
        return string.Equals(path, "/alive", StringComparison.OrdinalIgnoreCase);
    }

    // Digest comparison: fixed-length inputs and constant-time equality — no length
    // or content oracle on the shared secret.
    private bool HasValidKey(Microsoft.Extensions.Primitives.StringValues given)
    {
        if (given.Count != 1 || string.IsNullOrEmpty(given[0])) return false;
        return CryptographicOperations.FixedTimeEquals(Hash(given[0]!.Trim()), _expectedHash!);
    }

    private static byte[] Hash(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));
}

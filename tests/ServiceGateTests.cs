/*
 * Drives SidecarKeyMiddleware and ApiExceptionFilter directly on a DefaultHttpContext, with no
 * server, and checks the JSON error envelope each one produces. Send builds a request from a
 * method, a path and header values, runs the gate with a next delegate that only records that it
 * was reached, and hands back the context. Envelope rewinds the response body and parses it.
 * Filter wraps an exception in an ExceptionContext, runs the filter, and unpacks the ObjectResult
 * with its ErrorResponse. The trace identifier set on each context is what comes back as the
 * correlation id.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging.Abstractions;
using ValreDor.Filters;
using ValreDor.Helpers;
using ValreDor.Models;
using Xunit;

namespace IxneNex.Tests;

// The service's start throws without a Syncfusion licence key, so these tests build the
// key gate and the exception filter directly, behind that check.
public class ServiceGateTests
{
    /// <summary>
    /// The key configured on the gate in most cases; a request passes only with a header value that
    /// matches it.
    /// </summary>
    private const string Key = "sidecar-secret";

    private static async Task<(HttpContext Context, bool Passed)> Send(string? configuredKey, string method, string path, params string[] keys)
    {
        var context = new DefaultHttpContext { TraceIdentifier = "trace-42" };
        context.Request.Method = method;
        context.Request.Path = path;
        // A MemoryStream body keeps what the gate writes, so Envelope can rewind it and read it
        // back.
        context.Response.Body = new MemoryStream();
        // With no keys the header is not set at all, which is a different case from a header that
        // holds a wrong value.
        if (keys.Length > 0)
        {
            // Several values under one name make a multi-valued header; the 401 test expects the
            // right key sent twice to be refused.
            context.Request.Headers[SidecarKeyMiddleware.HeaderName] = keys;
        }

        bool passed = false;
        // The delegate stands for the rest of the pipeline, so passed turns true only if the gate
        // calls on.
        var gate = new SidecarKeyMiddleware(_ => { passed = true; return Task.CompletedTask; }, configuredKey, NullLogger<SidecarKeyMiddleware>.Instance);
        await gate.InvokeAsync(context);
        return (context, passed);
    }

    internal static JsonElement Envelope(HttpContext context)
    {
        // The gate's write leaves the position at the end, so it is reset before parsing.
        context.Response.Body.Position = 0;
        return JsonDocument.Parse(context.Response.Body).RootElement;
    }

    [Fact]
    public async Task A_request_without_a_valid_key_gets_the_401_envelope()
    {
        // Three refused cases: no header, a wrong value, and the right key twice.
        foreach (string[] keys in new[] { Array.Empty<string>(), new[] { "wrong" }, new[] { Key, Key } })
        {
            var (context, passed) = await Send(Key, "POST", "/api/spreadsheet/open", keys);

            Assert.False(passed);
            Assert.Equal(StatusCodes.Status401Unauthorized, context.Response.StatusCode);
            JsonElement body = Envelope(context);
            Assert.Equal("UNAUTHORIZED", body.GetProperty("error").GetString());
            Assert.Equal("Missing or invalid X-Sidecar-Key header.", body.GetProperty("message").GetString());
            Assert.Equal("trace-42", body.GetProperty("correlationId").GetString());
        }
    }

    [Fact]
    public async Task The_health_check_a_valid_key_and_an_unconfigured_gate_let_requests_through()
    {
        // The /alive check passes for GET and HEAD regardless of case and trailing slash, but not
        // for POST; a key with surrounding spaces still passes, and a null configured key lets
        // every request through.
        Assert.True((await Send(Key, "GET", "/alive")).Passed);
        Assert.True((await Send(Key, "HEAD", "/Alive/")).Passed);
        Assert.False((await Send(Key, "POST", "/alive")).Passed);
        Assert.True((await Send(Key, "POST", "/api/spreadsheet/save", " " + Key + " ")).Passed);
        Assert.True((await Send(null, "POST", "/api/spreadsheet/save")).Passed);
    }

    [Theory]
    [InlineData("key", null, false, false)]
    [InlineData("", null, true, false)]
    [InlineData(" ", null, false, true)]
    [InlineData(null, "localhost", false, false)]
    [InlineData(null, "[::1]", false, false)]
    [InlineData(null, "0.0.0.0", false, true)]
    public void MustRefuseToStart_only_without_a_key_outside_development_off_loopback(string? key, string? bindHost, bool isDevelopment, bool refuses)
    {
        Assert.Equal(refuses, SidecarKeyMiddleware.MustRefuseToStart(key, bindHost, isDevelopment));
    }

    internal static (ObjectResult Result, ErrorResponse Body) Filter(Exception exception)
    {
        var httpContext = new DefaultHttpContext { TraceIdentifier = "trace-7" };
        // Empty route data and action descriptor suffice, because the filter reads only the
        // exception and the HttpContext.
        var context = new ExceptionContext(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>())
        {
            Exception = exception,
        };

        new ApiExceptionFilter(NullLogger<ApiExceptionFilter>.Instance).OnException(context);

        // Without ExceptionHandled set, MVC would go on to rethrow the exception after the filter.
        Assert.True(context.ExceptionHandled);
        // IsType requires exactly an ObjectResult whose value is exactly an ErrorResponse.
        var result = Assert.IsType<ObjectResult>(context.Result);
        return (result, Assert.IsType<ErrorResponse>(result.Value));
    }

    [Fact]
    public void ApiExceptionFilter_gives_an_ApiException_its_own_status_and_code()
    {
        var (result, body) = Filter(ApiException.InvalidRowData("row is not an object"));

        Assert.Equal(StatusCodes.Status400BadRequest, result.StatusCode);
        Assert.Equal(("INVALID_ROW_DATA", "row is not an object", "trace-7"), (body.Error, body.Message, body.CorrelationId));
    }

    [Fact]
    public void ApiExceptionFilter_makes_any_other_exception_a_500_without_its_text()
    {
        var (result, body) = Filter(new InvalidOperationException("secret connection string"));

        Assert.Equal(StatusCodes.Status500InternalServerError, result.StatusCode);
        Assert.Equal("INTERNAL_ERROR", body.Error);
        // The body must not carry the exception's message, so the test looks for a word from it.
        Assert.DoesNotContain("secret", body.Message);
    }
}

using ValreDor.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace ValreDor.Filters;

/// <summary>
/// For exceptions that leave an action: an <see cref="ApiException"/> becomes its own
/// status and code; anything else becomes 500 INTERNAL_ERROR, logged, with no exception text in
/// the body.
/// </summary>
public sealed class ApiExceptionFilter : IExceptionFilter
{
    private readonly ILogger<ApiExceptionFilter> _logger;

    public ApiExceptionFilter(ILogger<ApiExceptionFilter> logger)
    {
        _logger = logger;
    }

    public void OnException(ExceptionContext context)
    {
        // ApiException message text goes into the response; the 500 body only carries a fixed
        // message.
        context.Result = context.Exception is ApiException apiException
            ? ApiError.Build(context.HttpContext, _logger, apiException.StatusCode, apiException.Code, apiException.Message)
            : ApiError.BuildFromException(context.HttpContext, _logger, StatusCodes.Status500InternalServerError,
                "INTERNAL_ERROR", "An unexpected error occurred.", context.Exception);
        // Marking the exception handled makes the framework send this Result rather than let the
        // exception propagate further.
        context.ExceptionHandled = true;
    }
}

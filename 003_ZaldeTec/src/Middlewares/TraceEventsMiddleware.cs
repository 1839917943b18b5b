/*
 * Captures request details for calls under /api/v0 and hands them to a trace-events logger before
 * the rest of the pipeline runs. Query values and headers go through a sanitizer. A JSON body is
 * read from a buffered stream and sanitized as well. Trace event collection is switched on when
 * the endpoint carries TraceEventsCollectingAttribute or the settings ask for traces from all
 * APIs, and the logger is disposed after the downstream pipeline returns.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.Middlewares;

public sealed class TraceEventsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly TracingSettings _tracingOptions;

    public TraceEventsMiddleware(
        RequestDelegate next, 
        IOptions<TracingSettings> tracingOptions)
    {
        _next = next;
        _tracingOptions = tracingOptions.Value;
    }

    public async Task InvokeAsync(
        HttpContext context,
        IHttpRequestLogger<TraceEventsLog> traceEventsLogger,
        ILogger<TraceEventsMiddleware> logger)
    {
        // StartsWithSegments matches whole path segments, so /api/v0/users passes but /api/v01
        // does not. Any other path skips all tracing.
        if (!context.Request.Path.StartsWithSegments("/api/v0", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }
        
        var endpoint = context.Features.Get<IEndpointFeature>()?.Endpoint;

        // When no endpoint is set, attr is null and only the global setting can turn tracing on.
        var attr = endpoint?.Metadata.GetMetadata<TraceEventsCollectingAttribute>();
        
        var isTracingEnabled = attr != null || _tracingOptions.GetTracesFromAllApi;

        var requestInfo = new HttpRequestContext
        {
            QueryParams = context.Request.Query.ToDictionary(
                p => p.Key,
                p => SensitiveDataSanitizer.SanitizeValue(
                    p.Key,
                    p.Value.Count == 1 ? p.Value[0] : p.Value.ToString()))
        };

        var jsonDocument = await CopyJsonBodyOrDefaultAsync(context.Request, context.RequestAborted);
        requestInfo.Body = jsonDocument;

        requestInfo.Headers = context.Request.Headers.ToDictionary(
            x => x.Key,
            x => SensitiveDataSanitizer.SanitizeValue(x.Key, x.Value.ToString()));

        traceEventsLogger.RequestInfo = requestInfo;

        traceEventsLogger.LogStartedRequest();

        logger.LogInformation("The request is started.");

        if (isTracingEnabled)
            traceEventsLogger.EnableCollectingTraceEvents();

        await _next(context);

        traceEventsLogger.Dispose();
    }

    private static async Task<JsonDocument?> CopyJsonBodyOrDefaultAsync(
        HttpRequest request,
        CancellationToken cToken = default)
    {
        // GET requests, bodies declared as empty, and non-JSON content types give null. A request
        // with no Content-Length header still has its body read.
        if (HttpMethods.IsGet(request.Method))
        {
            return null;
        }

        if (request.ContentLength is 0)
        {
            return null;
        }

        if (!request.HasJsonContentType())
        {
            return null;
        }

        // Buffering lets the body be read here and then rewound, so the endpoint can read it again
        // from the start.
        request.EnableBuffering();

        var initialPosition = request.Body.Position;

        try
        {
            using var jsonDocument = await JsonDocument.ParseAsync(request.Body, cancellationToken: cToken);
            
            return SensitiveDataSanitizer.SanitizeJson(jsonDocument);
        }
        finally
        {
            request.Body.Position = initialPosition;
        }
    }
}

/// <summary>
/// Marks an endpoint method whose requests collect trace events even when the global all-API
/// setting is off.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class TraceEventsCollectingAttribute : Attribute;

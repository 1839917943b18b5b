/*
 * Accepts a WebSocket at /ws and passes each received JSON message, deserialized as EntryData, to
 * a session handler created for that connection. The loop keeps reading until the client sends a
 * close frame or the handler reports a failure. An exception result closes the socket with a
 * status chosen by exception type, while other failures just leave the loop. In every case after
 * acceptance, the finally block closes the user entry on the handler and then closes the socket if
 * it is still open.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.SessionHandlers.Interfaces;

namespace ZaldeTec.WebSocketControllers;

/// <summary>
/// Hides this endpoint from API explorer output, since it upgrades to a WebSocket and is not a
/// regular HTTP action.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class AuditWebSocketController : ControllerBase
{
    private readonly ISessionHandlerFactory sessionHandlerFactory;
    private readonly ILogger<AuditWebSocketController> logger;

    public AuditWebSocketController(
        ISessionHandlerFactory sessionHandlerFactory,
        ILogger<AuditWebSocketController> logger)
    {
        this.sessionHandlerFactory = sessionHandlerFactory;
        this.logger = logger;
    }
        
    [Route("/ws")]
    public async Task Get()
    {
        // A plain HTTP request gets 400, and no socket is accepted and no session handler is
        // created.
        if (!HttpContext.WebSockets.IsWebSocketRequest)
        {
            HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;

            return;
        }

        // The using declaration disposes the socket when Get returns, after the finally block has
        // tried to close it.
        using var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();

        var sessionHandler = sessionHandlerFactory.Create();

        // Each ReceiveAsync fills at most 4096 bytes (1024 * 4), and only the first
        // receiveResult.Count bytes are decoded.
        var buffer = new byte[1024 * 4];

        try
        {
            var receiveResult = await webSocket.ReceiveAsync(
                new ArraySegment<byte>(buffer), CancellationToken.None);

            while (!receiveResult.CloseStatus.HasValue)
            {
                var receiveResultString = Encoding.UTF8.GetString(
                    buffer, 0, receiveResult.Count);
                
                // Text that is not valid JSON for EntryData, or that lacks a required field,
                // throws a JsonException; the general catch logs it, and the connection ends.
                var dataResult = JsonSerializer.Deserialize<EntryData>(receiveResultString)!;
                
                var resultOperation = await sessionHandler.HandleSessionDataAsync(dataResult);
                if (!resultOperation.IsSuccess)
                {
                    // A failure that is not an exception leaves the loop without sending a close
                    // frame here, so the finally block closes the socket with NormalClosure.
                    if (resultOperation.Status != Core.Operations.StatusOperation.Exception)
                    {
                        break;
                    }

                    // AccessDeniedException maps to PolicyViolation (1008), and any other
                    // exception maps to InternalServerError (1011).
                    var statusCode = resultOperation.Exception is AccessDeniedException
                        ? WebSocketCloseStatus.PolicyViolation
                        : WebSocketCloseStatus.InternalServerError;
                    
                    await webSocket.CloseAsync(
                        closeStatus: statusCode,
                        statusDescription: resultOperation?.Exception?.Message, 
                        cancellationToken: CancellationToken.None);

                    // After this close the socket is no longer Open or CloseReceived, so
                    // SafeCloseSessionAsync does not send a second close.
                    break;
                }
                
                receiveResult = await webSocket.ReceiveAsync(
                    new ArraySegment<byte>(buffer), CancellationToken.None);
            }
        }
        catch (WebSocketException ex) 
            when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
        {
            // A client that drops without a close handshake is logged at Information level rather
            // than as an error.
            logger.LogInformation("WebSocket connection closed without handshake for session");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error in WebSocket connection");
        }
        finally
        {
            await SafeCloseSessionAsync(sessionHandler, webSocket);
        }
    }
    
    /// <summary>
    /// Closes the handler's user entry first; if that fails, the error is logged and the socket
    /// close still runs.
    /// </summary>
    private async Task SafeCloseSessionAsync(ISessionHandler sessionHandler, WebSocket webSocket)
    {
        try
        {
            await sessionHandler.CloseUserEntryAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error in sessionHandler closing connection");
        }

        // Only these states allow a close frame to be sent; in CloseReceived, this answers the
        // client's own close.
        if (webSocket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try
            {
                // A WebSocketException here, for example when the peer is already gone, is
                // ignored, while any other exception is logged.
                await webSocket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    "Closing connection",
                    CancellationToken.None);
            }
            catch (WebSocketException) { }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error in WebSocket closing connection");
            }
        }
    }
    
    /// <summary>
    /// The shape of each client message: Page, Token and Date are required, so deserialization
    /// fails without them, while ResourceId, ResourceType and Action may be absent.
    /// </summary>
    public sealed record EntryData
    {
        [System.Text.Json.Serialization.JsonPropertyName("page")]
        public required string Page { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("resourceId")]
        public string? ResourceId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("resourceType")]
        public string? ResourceType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("token")]
        public required string Token { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("date")]
        public required DateTime Date { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("action")]
        public string? Action { get; set; }
    }
}

using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace NasDesk;

/// <summary>
/// Says in plain words why a connection or DSM call failed. It lives outside <see cref="ConnectionWindow"/> so that
/// readers without windows (ExtrasReader) can use it where WPF is not loaded.
/// </summary>
public static class ConnectionErrors
{
    /// <summary>
    /// Arms are tried in order. A status code wins over the error kind, plain HttpRequestException
    /// must stay after the specific ones, and anything unmatched shows its own message.
    /// </summary>
    public static string Friendly(Exception e) => e switch
    {
        OperationCanceledException => DesktopText.Get("ConnectionWindow.Interrupted"),
        HttpRequestException { StatusCode: { } code } =>
            DesktopText.Format("ConnectionWindow.Http", (int)code, code),
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } =>
            DesktopText.Get("ConnectionWindow.TlsRefused"),
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } =>
            DesktopText.Get("ConnectionWindow.Dns"),
        HttpRequestException { HttpRequestError: HttpRequestError.ResponseEnded } =>
            DesktopText.Get("ConnectionWindow.Incomplete"),
        HttpRequestException => DesktopText.Get("ConnectionWindow.Lost"),
        SocketException => DesktopText.Get("ConnectionWindow.Unreachable"),
        AuthenticationException => DesktopText.Get("ConnectionWindow.TlsFailed"),
        System.Text.Json.JsonException => DesktopText.Get("ConnectionWindow.Unreadable"),
        _ => e.Message
    };
}

using System.Net;

namespace WelroVex.Studio.Services;

/// <summary>
/// An error answer of the live-analytics API: the message to show, the HTTP status and the
/// server's error code (null when the body carried none).
/// </summary>
public sealed class LiveRunApiException : Exception
{
    public LiveRunApiException(string message, HttpStatusCode statusCode, string? code)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public HttpStatusCode StatusCode { get; }

    public string? Code { get; }
}

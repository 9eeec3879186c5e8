using System.Net;
using LordaNia.Common.Network.Dtos.Registration;

namespace LordaNia.Common.Network.Registration;

/// <summary>
/// Thrown by <see cref="Client.ShieldNetworkClient"/> when an Orchestrator call returns a
/// non-success HTTP status, carrying the parsed RFC 7807 ProblemDetails body.
/// Callers match on <see cref="ApiErrorDto.Title"/>, never on localized message text.
/// </summary>
public sealed class ShieldApiException : Exception
{
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// This may be null, so check it before reading Title. StatusCode is always set.
    /// </summary>
    public ApiErrorDto? Error { get; }

    /// <summary>
    /// The message is only exception text. Callers should branch on Error.Title instead.
    /// </summary>
    public ShieldApiException(HttpStatusCode statusCode, ApiErrorDto? error, string message)
        : base(message)
    {
        StatusCode = statusCode;
        Error = error;
    }
}

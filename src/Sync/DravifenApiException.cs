/*
 * Exception that carries an HTTP status code, exposed read-only as Status.
 */
using System.Net;

namespace Dravifen.Core.Sync;

public sealed class DravifenApiException(string message, HttpStatusCode status)
    : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

/*
 * Lets tests fake HTTP: every client it creates sends through this one handler, which queues each
 * request with its body read as text and returns whatever the test's respond function builds.
 */
using System.Collections.Concurrent;
using System.Net;

namespace LANDELIX.Core.Tests;

/// <summary>An IHttpClientFactory whose clients answer through the test's own handler, recording each request.</summary>
public sealed class TestHttp(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler, IHttpClientFactory
{
    public ConcurrentQueue<(HttpRequestMessage Request, string? Body)> Requests { get; } = new();

    /// <summary>
    /// disposeHandler false keeps this shared handler usable after a caller disposes its client, so
    /// later clients still work.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Enqueue((request, body));
        return respond(request);
    }

    public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(body) };
}

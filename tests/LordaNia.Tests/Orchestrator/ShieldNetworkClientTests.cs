/*
 * Tests the orchestrator HTTP client against a handler that gives every request the same canned
 * answer. An error body in ProblemDetails form becomes a ShieldApiException carrying the status,
 * title and detail. The check-in call maps 404 to NotProvisioned and rethrows other failures. The
 * handler keeps the last request so its headers and address can be checked.
 */
using System.Net;
using System.Text;
using LordaNia.Common.Network;
using LordaNia.Common.Network.Client;
using LordaNia.Common.Network.Dtos.Registration;
using LordaNia.Common.Network.Registration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LordaNia.Tests.Orchestrator;

public sealed class ShieldNetworkClientTests
{
    /// <summary>Answers every request with one status and body, and keeps the last request.</summary>
    private sealed class OneAnswer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Last { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            // The content type is problem+json for every answer, including the empty body used in
            // the last test.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/problem+json") });
        }
    }

    private static ShieldNetworkClient Client(HttpMessageHandler handler) =>
        new(new HttpClient(handler), "http://orchestrator.test/", NullLogger<ShieldNetworkClient>.Instance);

    private static readonly BasicAuthCredentials Credentials = new("device-1", "s3cret");

    [Fact]
    public async Task A_ProblemDetails_answer_becomes_a_ShieldApiException_with_its_title()
    {
        var client = Client(new OneAnswer(HttpStatusCode.Unauthorized,
            """{"type":"about:blank","title":"InvalidSignature","status":401,"detail":"The JWT does not verify."}"""));

        var ex = await Assert.ThrowsAsync<ShieldApiException>(() =>
            client.PostEncryptedRegistrationAsync(new PostEncryptedRegistrationRequestDto { DeviceId = "d", JwtToken = "a.b.c" }));

        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Equal(("InvalidSignature", "The JWT does not verify."), (ex.Error!.Title, ex.Error.Detail));
        // The exception message carries both the status code and the title.
        Assert.Contains("failed with 401: InvalidSignature", ex.Message);
    }

    [Fact]
    public async Task CheckIn_reads_404_as_NotProvisioned_and_sends_basic_credentials()
    {
        var handler = new OneAnswer(HttpStatusCode.NotFound, """{"title":"DeviceNotFound","status":404}""");

        Assert.Equal(DeviceCheckInResult.NotProvisioned, await Client(handler).CheckInAsync(Credentials));
        // Basic authentication sends the base64 of id:secret in UTF-8, here of device-1:s3cret.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("device-1:s3cret")), handler.Last!.Headers.Authorization!.ToString());
        Assert.Equal("http://orchestrator.test/device/me", handler.Last.RequestUri!.ToString());
    }

    [Fact]
    public async Task CheckIn_rethrows_other_failures()
    {
        // An empty body cannot be read as ProblemDetails, so the exception keeps the status code
        // but has a null Error.
        var ex = await Assert.ThrowsAsync<ShieldApiException>(() =>
            Client(new OneAnswer(HttpStatusCode.Unauthorized, "")).CheckInAsync(Credentials));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Null(ex.Error);
    }
}

/*
 * Wraps the Orchestrator's HTTP API. Each public method builds a relative path and passes it to
 * one of two pipelines. GetAsync serves the lookup and version queries: it reads camelCase,
 * case-insensitive JSON and fails through EnsureSuccessStatusCode. SendCoreAsync serves the key,
 * registration and device calls: it writes bodies with the snake_case RegistrationJson options,
 * adds a Basic auth header when credentials are given, and turns a non-success status into a
 * ShieldApiException that carries the parsed error body. Every request is timed and logged with
 * its status and elapsed milliseconds, and cancellation is rethrown without an error log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LordaNia.Common.Network.Dtos;
using LordaNia.Common.Network.Dtos.Registration;
using LordaNia.Common.Network.Registration;
using Microsoft.Extensions.Logging;

namespace LordaNia.Common.Network.Client;

public sealed class ShieldNetworkClient : IShieldNetworkClient
{
    private readonly HttpClient _httpClient;
    private readonly string _apiLink;
    private readonly ILogger<ShieldNetworkClient> _logger;

    /// <summary>
    /// Serializer options for the Orchestrator's /urllookup and /app-version responses.
    /// Separate from <see cref="RegistrationJson.Options"/> (snake_case), which is used for
    /// the registration and device calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public ShieldNetworkClient(HttpClient httpClient, string apiLink, ILogger<ShieldNetworkClient> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _apiLink = apiLink ?? throw new ArgumentNullException(nameof(apiLink));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The base is logged with trailing slashes trimmed, which is the same form every request
        // URL is built from.
        _logger.LogInformation("ShieldNetworkClient using API base {ApiBase}.", _apiLink.TrimEnd('/'));
    }

    public Task<DomainLookupResponseDto> PerformDomainLookupAsync(
        string url, string protection, CancellationToken ct = default)
    {
        // Both values pass through EscapeDataString so a '&' or '=' inside them cannot split the
        // query string; for example "a b&c" becomes "a%20b%26c".
        var path = $"/urllookup?url={Uri.EscapeDataString(url)}&protection={Uri.EscapeDataString(protection)}";
        return GetAsync<DomainLookupResponseDto>(path, ct);
    }

    public Task<AppVersionResponseDto> GetAppVersionAsync(string platform, CancellationToken ct = default)
    {
        var path = $"/app-version?platform={Uri.EscapeDataString(platform)}";
        return GetAsync<AppVersionResponseDto>(path, ct);
    }

    /// <summary>
    /// This call is unauthenticated, and the response body is handed back as a raw string without
    /// parsing.
    /// </summary>
    public Task<string> GetServerPublicKeyAsync(CancellationToken ct = default) =>
        SendForStringAsync(HttpMethod.Get, "/server/key", body: null, credentials: null, ct);

    public Task<string> PostClientKeyAsync(PostClientKeyRequestDto request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendForStringAsync(HttpMethod.Post, "/device/key", request, credentials: null, ct);
    }

    public Task PostEncryptedRegistrationAsync(PostEncryptedRegistrationRequestDto request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendAsync(HttpMethod.Post, "/device/encrypted", request, credentials: null, ct);
    }

    public Task UpdateDeviceAsync(BasicAuthCredentials credentials, DeviceUpdateRequestDto request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(request);
        return SendAsync(HttpMethod.Patch, "/device/me", request, credentials, ct);
    }

    /// <summary>
    /// A 404 counts as registered but not yet provisioned and returns NotProvisioned. Any other
    /// non-success status still propagates as ShieldApiException.
    /// </summary>
    public async Task<DeviceCheckInResult> CheckInAsync(BasicAuthCredentials credentials, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        try
        {
            await SendAsync(HttpMethod.Get, "/device/me", body: null, credentials, ct);
            return DeviceCheckInResult.Ok;
        }
        catch (ShieldApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogInformation(
                "CheckIn: device registered, not yet provisioned (404 {Title}).", ex.Error?.Title);
            return DeviceCheckInResult.NotProvisioned;
        }
    }

    public Task DeregisterDeviceAsync(BasicAuthCredentials credentials, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        return SendAsync(HttpMethod.Delete, "/device/me", body: null, credentials, ct);
    }

    private async Task<TResp> GetAsync<TResp>(string relativePath, CancellationToken ct)
    {
        // Trailing slashes are trimmed so that a base ending in '/' joined with a path starting
        // with '/' gives a single slash.
        var url = $"{_apiLink.TrimEnd('/')}{relativePath}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await _httpClient.GetAsync(url, ct);
            stopwatch.Stop();
            _logger.LogInformation("GET {Path} -> {StatusCode} ({ElapsedMs}ms).",
                relativePath, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
            // This throws HttpRequestException rather than ShieldApiException, so callers of these
            // GETs get no parsed error body. The status has already been logged above.
            response.EnsureSuccessStatusCode();
            // A body of JSON literal null deserializes to null, and that null is turned into an
            // InvalidOperationException that names the type and path.
            return await response.Content.ReadFromJsonAsync<TResp>(JsonOptions, ct)
                ?? throw new InvalidOperationException($"Failed to deserialize {typeof(TResp).Name} from GET {relativePath}: body was null or JSON null.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch so it is not logged as a failure.
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Network, status and deserialization failures are all logged here with the elapsed
            // time, then rethrown unchanged.
            _logger.LogError(ex, "GET {Path} failed after {ElapsedMs}ms.", relativePath, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }

    private async Task<string> SendForStringAsync(
        HttpMethod method, string relativePath, object? body, BasicAuthCredentials? credentials, CancellationToken ct)
    {
        // SendCoreAsync only returns successful responses. This one is disposed once its body has
        // been read.
        using var response = await SendCoreAsync(method, relativePath, body, credentials, ct);
        return await response.Content.ReadAsStringAsync(ct);
    }

    private async Task SendAsync(
        HttpMethod method, string relativePath, object? body, BasicAuthCredentials? credentials, CancellationToken ct)
    {
        // The response is disposed right away, because success is the only result. Failures arrive
        // as exceptions from SendCoreAsync.
        using var response = await SendCoreAsync(method, relativePath, body, credentials, ct);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(
        HttpMethod method, string relativePath, object? body, BasicAuthCredentials? credentials, CancellationToken ct)
    {
        var url = $"{_apiLink.TrimEnd('/')}{relativePath}";
        var stopwatch = Stopwatch.StartNew();

        using var request = new HttpRequestMessage(method, url);
        if (credentials is not null)
        {
            // The header value is base64 of the UTF-8 "id:secret" pair; for example id "a" and
            // secret "b" give "a:b", which encodes to "YTpi".
            var raw = $"{credentials.DeviceId}:{credentials.Secret}";
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encoded);
        }
        if (body is not null)
        {
            // The body is serialized by its runtime type with snake_case and nulls omitted. For
            // example, a DeviceUpdateRequestDto with no Status sends only device_data.
            var json = JsonSerializer.Serialize(body, body.GetType(), RegistrationJson.Options);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        try
        {
            var response = await _httpClient.SendAsync(request, ct);
            stopwatch.Stop();
            _logger.LogInformation("{Method} {Path} -> {StatusCode} ({ElapsedMs}ms).",
                method.Method, relativePath, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);

            // For a failed status, the error body is read into the exception before the response
            // is disposed, so the caller never receives a failed response object.
            if (!response.IsSuccessStatusCode)
            {
                var apiException = await BuildApiExceptionAsync(method, relativePath, response, ct);
                response.Dispose();
                throw apiException;
            }
            return response;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ShieldApiException)
        {
            // ShieldApiException is rethrown directly so it is not logged a second time as a
            // generic failure; BuildApiExceptionAsync has already logged a warning.
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "{Method} {Path} failed after {ElapsedMs}ms.", method.Method, relativePath, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }

    private async Task<ShieldApiException> BuildApiExceptionAsync(
        HttpMethod method, string relativePath, HttpResponseMessage response, CancellationToken ct)
    {
        // bodyText starts empty so the message below still has a fallback if reading the body
        // fails.
        var bodyText = string.Empty;
        ApiErrorDto? error = null;
        try
        {
            bodyText = await response.Content.ReadAsStringAsync(ct);
            if (!string.IsNullOrWhiteSpace(bodyText))
            {
                error = JsonSerializer.Deserialize<ApiErrorDto>(bodyText, RegistrationJson.Options);
            }
        }
        catch (Exception ex)
        {
            // A body that is unreadable or not valid JSON is only logged at Debug level. The
            // exception is still built, with a null error.
            _logger.LogDebug(ex, "Could not parse error body for {Method} {Path}.", method.Method, relativePath);
        }

        _logger.LogWarning(
            "{Method} {Path} -> {StatusCode}. title={Title} detail={Detail} instance={Instance}",
            method.Method, relativePath, (int)response.StatusCode, error?.Title, error?.Detail, error?.Instance);

        // The message prefers the error title and falls back to the raw body, giving for example
        // "PATCH /device/me failed with 409: <title>".
        return new ShieldApiException(
            response.StatusCode,
            error,
            $"{method.Method} {relativePath} failed with {(int)response.StatusCode}: {error?.Title ?? bodyText}");
    }
}

// STAND-IN for the maker's API (the "Orchestrator"), which cannot be had here: a small ASP.NET
// Core minimal API with exactly the endpoints ShieldNetworkClient calls. Lookups and version
// verdicts come from the data files (re-read on every request), registration state lives in
// memory: a restart forgets every device.
// Start: dotnet run --project stubs/Orchestrator -- --urls http://127.0.0.1:5080
// Settings: BlocklistFile, AppVersionsFile (paths; default data/*.json beside the binary).
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

string DataFile(string key, string name) =>
    app.Configuration[key] ?? Path.Combine(AppContext.BaseDirectory, "data", name);

var blocklistFile = DataFile("BlocklistFile", "blocklist.json");
var appVersionsFile = DataFile("AppVersionsFile", "app-versions.json");

using var serverKey = RSA.Create(2048);
var serverKeySpki = Convert.ToBase64String(serverKey.ExportSubjectPublicKeyInfo());
var devices = new ConcurrentDictionary<string, Device>();

var blockingCategories = new Dictionary<string, string[]>
{
    ["protected"] = ["soltenor-protect-malware", "soltenor-protect-phishing", "soltenor-protect-botnet"],
    ["family"] = ["soltenor-protect-malware", "soltenor-protect-phishing", "soltenor-protect-botnet", "soltenor-protect-adult"],
};

app.MapGet("/urllookup", (string? url, string? protection) =>
{
    if (string.IsNullOrWhiteSpace(url) || protection is null || !blockingCategories.TryGetValue(protection, out var blocking))
        return Results.Problem(title: "InvalidLookup", statusCode: 400, detail: "url and protection=protected|family are required.");

    var host = HostOf(url);
    var blocklist = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(blocklistFile))!;
    var categories = new List<string>();
    for (var domain = host; domain.Length > 0; domain = ParentOf(domain))
    {
        if (blocklist.TryGetValue(domain, out var listed)) categories.AddRange(listed.Except(categories));
    }
    return Results.Ok(new LookupResponse(categories.Any(blocking.Contains), categories));
});

app.MapGet("/app-version", (string? platform) =>
{
    var versions = JsonSerializer.Deserialize<Dictionary<string, AppVersions>>(File.ReadAllText(appVersionsFile),
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    return platform is not null && versions.TryGetValue(platform, out var forPlatform)
        ? Results.Ok(forPlatform)
        : Results.Problem(title: "UnknownPlatform", statusCode: 404, detail: $"No versions are published for '{platform}'.");
});

app.MapGet("/server/key", () => Results.Text(serverKeySpki));

app.MapPost("/device/key", (ClientKeyRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.DeviceId) || !TryImportSpki(request.PublicKey, out _))
        return Results.Problem(title: "InvalidClientKey", statusCode: 400, detail: "device_id and an RSA SPKI public_key are required.");

    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    devices.AddOrUpdate(request.DeviceId,
        _ => new Device { PublicKeySpki = request.PublicKey, RegToken = token },
        (_, existing) => existing with { PublicKeySpki = request.PublicKey, RegToken = token });
    return Results.Text(token);
});

app.MapPost("/device/encrypted", (EncryptedRegistrationRequest request) =>
{
    if (!devices.TryGetValue(request.DeviceId ?? "", out var device) || device.RegToken is null)
        return Results.Problem(title: "UnknownDevice", statusCode: 404, detail: "POST /device/key first.");

    var parts = (request.JwtToken ?? "").Split('.');
    if (parts.Length != 3)
        return Results.Problem(title: "InvalidJwt", statusCode: 400, detail: "The token is not a three-part JWS.");

    JsonNode? payload;
    string secret;
    try
    {
        TryImportSpki(device.PublicKeySpki, out var deviceKey);
        using (deviceKey)
        {
            if (!deviceKey!.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Results.Problem(title: "InvalidSignature", statusCode: 401, detail: "The JWT does not verify with the device key.");
        }
        var header = JsonNode.Parse(FromBase64Url(parts[0]));
        if ((string?)header?["alg"] != "RS256")
            return Results.Problem(title: "InvalidJwt", statusCode: 400, detail: "Only RS256 is accepted.");
        payload = JsonNode.Parse(FromBase64Url(parts[1]));
        if ((string?)payload?["reg_token"] != device.RegToken)
            return Results.Problem(title: "InvalidRegistrationToken", statusCode: 401, detail: "reg_token does not match.");
        secret = Encoding.UTF8.GetString(serverKey.Decrypt(Convert.FromBase64String((string)payload!["secret"]!), RSAEncryptionPadding.OaepSHA256));
    }
    catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or InvalidOperationException or NullReferenceException)
    {
        return Results.Problem(title: "InvalidRegistration", statusCode: 400, detail: ex.Message);
    }

    devices[request.DeviceId!] = device with
    {
        RegToken = null,
        Secret = secret,
        Version = (string?)payload["version"],
        DeviceData = payload["device_data"]?.ToJsonString(),
    };
    return Results.Ok();
});

app.MapGet("/device/me", (HttpRequest http) =>
    Authenticate(http, out var id, out var problem) is { } device
        ? Results.Ok(new DeviceView(id, device.Status, JsonNode.Parse(device.DeviceData ?? "{}")))
        : problem);

app.MapPatch("/device/me", (HttpRequest http, DeviceUpdateRequest update) =>
{
    if (Authenticate(http, out var id, out var problem) is not { } device) return problem;
    devices[id] = device with { Status = update.Status ?? device.Status, DeviceData = update.DeviceData?.ToJsonString() ?? device.DeviceData };
    return Results.Ok();
});

app.MapDelete("/device/me", (HttpRequest http) =>
{
    if (Authenticate(http, out var id, out var problem) is null) return problem;
    devices.TryRemove(id, out _);
    return Results.NoContent();
});

app.Run();

Device? Authenticate(HttpRequest http, out string deviceId, out IResult problem)
{
    deviceId = "";
    problem = Results.Problem(title: "Unauthorized", statusCode: 401, detail: "Basic device credentials are required.");
    if (!AuthenticationHeaderValue.TryParse(http.Headers.Authorization, out var auth) || auth.Scheme != "Basic" || auth.Parameter is null)
        return null;

    string[] pair;
    try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)).Split(':', 2); }
    catch (FormatException) { return null; }
    if (pair.Length != 2) return null;

    deviceId = pair[0];
    if (!devices.TryGetValue(deviceId, out var device) || device.Secret is null)
    {
        problem = Results.Problem(title: "DeviceNotFound", statusCode: 404, detail: "The device is not registered.");
        return null;
    }
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pair[1]), Encoding.UTF8.GetBytes(device.Secret)))
        return null;
    return device;
}

static string HostOf(string url)
{
    var text = url.Trim();
    var host = Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0
        ? uri.Host
        : text.Split('/', '?', '#')[0].Split(':')[0];
    return host.TrimEnd('.').ToLowerInvariant();
}

static string ParentOf(string domain)
{
    var dot = domain.IndexOf('.');
    return dot < 0 ? "" : domain[(dot + 1)..];
}

static bool TryImportSpki(string? base64, out RSA? key)
{
    key = RSA.Create();
    try
    {
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64 ?? ""), out _);
        return true;
    }
    catch (Exception ex) when (ex is FormatException or CryptographicException)
    {
        key.Dispose();
        key = null;
        return false;
    }
}

static byte[] FromBase64Url(string value)
{
    var s = value.Replace('-', '+').Replace('_', '/');
    return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
}

record LookupResponse(bool Block, List<string> Categories);
record AppVersions(List<string> Supported, List<string> Recommended);
record ClientKeyRequest(string DeviceId, string PublicKey);
record EncryptedRegistrationRequest(string? DeviceId, string? JwtToken);
record DeviceUpdateRequest(string? Status, JsonNode? DeviceData);
record DeviceView(string DeviceId, string? Status, JsonNode? DeviceData);

record Device
{
    public required string PublicKeySpki { get; init; }
    public string? RegToken { get; init; }
    public string? Secret { get; init; }
    public string? Version { get; init; }
    public string? Status { get; init; }
    public string? DeviceData { get; init; }
}

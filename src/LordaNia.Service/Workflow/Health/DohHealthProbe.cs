using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow.Health
{
    // Plain DoH (RFC 8484) POST of a minimal A query against the configured
    // listener. "Healthy" means a DNS RESPONSE came back (RCODE irrelevant - e.g.
    // NXDOMAIN still proves the pipeline resolves).
    public sealed class DohHealthProbe(string dohUrl, ILogger<DohHealthProbe> logger) : IDohHealthProbe
    {
        const string ProbeName = "soltenor.ca";
        static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
        // One shared instance for all probes.
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// A null URL becomes empty, which makes every probe report unhealthy without sending a
        /// request.
        /// </summary>
        private readonly string _dohUrl = dohUrl ?? string.Empty;
        private readonly ILogger<DohHealthProbe> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        public async Task<bool> IsDohHealthyAsync(CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(_dohUrl))
            {
                _logger.LogWarning("DoH health probe: no DoH URL configured; treating as unhealthy.");
                return false;
            }

            try
            {
                // A request message cannot be sent twice, so the content and request are built for
                // each probe.
                using var content = new ByteArrayContent(BuildDnsQuery(ProbeName));
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/dns-message");

                using var request = new HttpRequestMessage(HttpMethod.Post, _dohUrl) { Content = content };
                request.Headers.Accept.ParseAdd("application/dns-message");
                // Request HTTP/2 or higher.
                request.Version = System.Net.HttpVersion.Version20;
                // RequestVersionOrHigher allows no fallback to HTTP/1.1, so a server without
                // HTTP/2 reads as down.
                request.VersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 5-second probe limit and the caller's token both apply. The shared client's
                // 8-second timeout is only an outer bound.
                cts.CancelAfter(ProbeTimeout);
                using HttpResponseMessage response = await Http.SendAsync(request, cts.Token);

                // Any non-2xx status counts as down, and the body is not read.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("DoH health probe: {Url} -> HTTP {Status} (down).", _dohUrl, (int)response.StatusCode);
                    return false;
                }

                // A body shorter than the 12-byte DNS header reads as unhealthy before byte 2 is
                // inspected.
                byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token);
                // Any response with a DNS header and the QR bit set (RFC 1035
                // Section 4.1.1) counts as healthy. A real DNS answer/error response
                // has QR=1 even when RCODE!=0 (e.g. NXDOMAIN).
                bool healthy = body.Length >= 12 && (body[2] & 0x80) != 0;
                _logger.LogInformation("DoH health probe: {Url} -> 200, {Bytes}B, healthy={Healthy}.", _dohUrl, body.Length, healthy);
                return healthy;
            }
            catch (Exception ex)
            {
                // Cancellation, timeout, connect-refused, TLS error - everything reads as down.
                _logger.LogDebug(ex, "DoH health probe failed for {Url} (DoH still down).", _dohUrl);
                return false;
            }
        }

        // Minimal DNS query.
        // Header: id=0x1234, RD=1, QDCOUNT=1; Q: len-prefixed labels, QTYPE=A(1), QCLASS=IN(1).
        private static byte[] BuildDnsQuery(string name)
        {
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 0x12, 0x34, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            // Empty labels are dropped, so a trailing dot in the name is harmless. Under ASCII
            // encoding, non-ASCII characters become '?'.
            foreach (string label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(label);
                // The length is written as a single byte, so each label must stay within the DNS
                // limit of 63 bytes.
                ms.WriteByte((byte)bytes.Length);
                ms.Write(bytes);
            }
            // The zero-length root label ends the name. QTYPE and QCLASS follow.
            ms.WriteByte(0x00);
            ms.Write(new byte[] { 0x00, 0x01 });
            ms.Write(new byte[] { 0x00, 0x01 });
            return ms.ToArray();
        }
    }
}

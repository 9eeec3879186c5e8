/*
 * Clears the Windows DNS resolver cache by calling DnsFlushResolverCache in dnsapi.dll through
 * P/Invoke, and logs whether the call threw.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace Soltenor.Core.Platform.Native;

public sealed class DnsCacheFlusher : IDnsCacheFlusher
{
    private readonly ILogger<DnsCacheFlusher> _logger;

    public DnsCacheFlusher(ILogger<DnsCacheFlusher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Declared void, so no result from the native call is read; success is logged whenever the
    /// call returns.
    /// </summary>
    [DllImport("dnsapi.dll", SetLastError = true)]
    private static extern void DnsFlushResolverCache();

    public void Flush()
    {
        try
        {
            DnsFlushResolverCache();
            _logger.LogInformation("DNS cache flushed.");
        }
        catch (Exception ex)
        {
            // Load failures such as a missing DLL or entry point are caught here too, so Flush
            // never throws to its caller.
            _logger.LogError(ex, "FlushDnsCache failed.");
        }
    }
}

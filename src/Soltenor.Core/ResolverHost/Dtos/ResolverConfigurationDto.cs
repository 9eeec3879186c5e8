/*
 * Plain property bags whose lower-case, underscore names match the keys and tables of a
 * dnscrypt-proxy configuration. ResolverConfigurationDto is the root, each nested type stands for
 * one table, and the dictionaries hold keyed tables such as schedules and sources. Every value is
 * nullable, so a key that was never set stays null and can be told apart from false, zero or an
 * empty list. None of the types validate, parse or default anything; range and format checks are
 * left to whatever reads them.
 */
using System.Collections.Generic;

namespace Soltenor.Core.ResolverHost.Dtos;

/// <summary>
/// Groups the relay routes with two flags that control how servers that cannot use a route are
/// handled.
/// </summary>
public sealed class AnonymizedDnsDto
{
    public List<RouteDto>? routes { get; set; }
    public bool? skip_incompatible { get; set; }
    public bool? direct_cert_fallback { get; set; }
}

public sealed class RouteDto
{
    /// <summary>
    /// Names the server whose queries take this route; via lists the relays to pass through.
    /// </summary>
    public string? server_name { get; set; }
    public List<string>? via { get; set; }
}

/// <summary>
/// Each list holds server names that need the matching workaround.
/// </summary>
public sealed class BrokenImplementationsDto
{
    public List<string>? fragments_blocked { get; set; }
    public List<string>? broken_query_padding { get; set; }
}

public sealed class CaptivePortalsDto
{
    public string? map_file { get; set; }
}

/// <summary>
/// Unlike the other types here, it uses PascalCase names and is not sealed, and no property of
/// ResolverConfigurationDto holds it.
/// </summary>
public class SoltenorDNSFirewallSettingsDto
{
    public string? AutoActivationLink { get; set; }
    public string? AutoActivationFirstName { get; set; }
    public string? AutoActivationLastName { get; set; }
    /// <summary>
    /// These counts are plain nullable ints with no range applied, so zero, negative and null
    /// values pass through unchanged.
    /// </summary>
    public int? AutoActivationReactivationNumber { get; set; }
    public int? AutoActivationFuzz { get; set; }
    public int? AutoActivationRetry { get; set; }
    public bool? UserDisableAllowed { get; set; }
}

public sealed class Dns64Dto
{
    public List<string>? prefix { get; set; }
    public List<string>? resolver { get; set; }
}

/// <summary>
/// Each entry in creds pairs one server name with the certificate, key and root CA file paths used
/// for it.
/// </summary>
public sealed class DohClientX509AuthDto
{
    public List<DohClientCredsDto>? creds { get; set; }
}

public sealed class DohClientCredsDto
{
    public string? server_name { get; set; }
    public string? client_cert { get; set; }
    public string? client_key { get; set; }
    public string? root_ca { get; set; }
}

/// <summary>
/// The blocked and allowed name and IP tables below share one shape: a rules file plus an optional
/// log file and log format, each kept as text.
/// </summary>
public sealed class BlockedNamesDto
{
    public string? blocked_names_file { get; set; }
    public string? log_file { get; set; }
    public string? log_format { get; set; }
}

public sealed class BlockedIpsDto
{
    public string? blocked_ips_file { get; set; }
    public string? log_file { get; set; }
    public string? log_format { get; set; }
}

public sealed class AllowedNamesDto
{
    public string? allowed_names_file { get; set; }
    public string? log_file { get; set; }
    public string? log_format { get; set; }
}

public sealed class AllowedIpsDto
{
    public string? allowed_ips_file { get; set; }
    public string? log_file { get; set; }
    public string? log_format { get; set; }
}

public sealed class IpEncryptionDto
{
    public string? algorithm { get; set; }
    public string? key { get; set; }
}

/// <summary>
/// Holds the listen addresses, path and certificate files of the local DoH listener, all kept as
/// unparsed strings.
/// </summary>
public sealed class LocalDohDto
{
    public List<string>? listen_addresses { get; set; }
    public string? path { get; set; }
    public string? cert_file { get; set; }
    public string? cert_key_file { get; set; }
}

/// <summary>
/// The query, SQLite and NX log tables each name an output file; only the first two can list query
/// types to ignore.
/// </summary>
public sealed class QueryLogDto
{
    public string? file { get; set; }
    public string? format { get; set; }
    public List<string>? ignored_qtypes { get; set; }
}

public sealed class SqliteLogDto
{
    public string? file { get; set; }
    public List<string>? ignored_qtypes { get; set; }
}

public sealed class NxLogDto
{
    public string? file { get; set; }
    public string? format { get; set; }
}

/// <summary>
/// Every setting, including the limits such as max_memory_mb and privacy_level, is nullable and
/// unchecked here.
/// </summary>
public sealed class MonitoringUiDto
{
    public bool? enabled { get; set; }
    public string? listen_address { get; set; }
    public string? username { get; set; }
    public string? password { get; set; }
    public string? tls_certificate { get; set; }
    public string? tls_key { get; set; }
    public bool? enable_query_log { get; set; }
    public int? privacy_level { get; set; }
    public int? max_query_log_entries { get; set; }
    public int? max_memory_mb { get; set; }
    public bool? prometheus_enabled { get; set; }
    public string? prometheus_path { get; set; }
}

/// <summary>
/// Top-level settings are nullable scalars or lists, and each sub-table is a nested object that
/// stays null when its section is absent.
/// </summary>
public sealed class ResolverConfigurationDto
{
    // Core / general
    public List<string>? server_names { get; set; }
    public List<string>? listen_addresses { get; set; }
    /// <summary>
    /// Like the other counts and timeouts here, it has no unit conversion or range check.
    /// </summary>
    public int? max_clients { get; set; }
    public string? user_name { get; set; }

    // Server filters
    public bool? ipv4_servers { get; set; }
    public bool? ipv6_servers { get; set; }
    public bool? dnscrypt_servers { get; set; }
    public bool? doh_servers { get; set; }
    public bool? odoh_servers { get; set; }
    public bool? require_dnssec { get; set; }
    public bool? require_nolog { get; set; }
    public bool? require_nofilter { get; set; }
    public List<string>? disabled_server_names { get; set; }

    // Transports
    public bool? force_tcp { get; set; }
    public bool? http3 { get; set; }
    public bool? http3_probe { get; set; }
    public string? proxy { get; set; }
    public string? http_proxy { get; set; }

    // Timeouts
    public int? timeout { get; set; }
    public int? keepalive { get; set; }

    // EDNS and privacy
    public List<string>? edns_client_subnet { get; set; }
    public string? edns_device_id { get; set; }
    public string? edns_subscriber_id { get; set; }

    // Query handling
    public string? blocked_query_response { get; set; }
    public string? lb_strategy { get; set; }
    public bool? lb_estimator { get; set; }
    /// <summary>
    /// The only floating-point setting; it is kept as a double so fractional values survive.
    /// </summary>
    public double? timeout_load_reduction { get; set; }
    public bool? enable_hot_reload { get; set; }

    // Logging
    public int? log_level { get; set; }
    public string? log_file { get; set; }
    public bool? log_file_latest { get; set; }
    public bool? use_syslog { get; set; }
    public int? log_files_max_size { get; set; }
    public int? log_files_max_age { get; set; }
    public int? log_files_max_backups { get; set; }

    // Server cert refresh and DNSCrypt behavior
    public int? cert_refresh_concurrency { get; set; }
    public int? cert_refresh_delay { get; set; }
    public bool? cert_ignore_timestamp { get; set; }
    public bool? dnscrypt_ephemeral_keys { get; set; }
    public bool? tls_disable_session_tickets { get; set; }
    public bool? tls_prefer_rsa { get; set; }
    public string? tls_key_log_file { get; set; }

    // Bootstrap and system DNS
    public List<string>? bootstrap_resolvers { get; set; }
    public bool? use_bootstrap_on_server_failure { get; set; }
    public bool? ignore_system_dns { get; set; }
    public int? netprobe_timeout { get; set; }
    public string? netprobe_address { get; set; }
    public bool? offline_mode { get; set; }

    // Special names, blocking, EDNS metadata
    public List<string>? query_meta { get; set; }
    public bool? block_ipv6 { get; set; }
    public bool? block_unqualified { get; set; }
    public bool? block_undelegated { get; set; }
    public int? reject_ttl { get; set; }

    // Forwarding and cloaking
    public string? forwarding_rules { get; set; }
    public string? cloaking_rules { get; set; }
    public int? cloak_ttl { get; set; }
    public bool? cloak_ptr { get; set; }

    // Cache
    public bool? cache { get; set; }
    /// <summary>
    /// Unset values stay null rather than zero, so a reader can tell a cache_size that was never
    /// set from one set to 0.
    /// </summary>
    public int? cache_size { get; set; }
    public int? cache_min_ttl { get; set; }
    public int? cache_max_ttl { get; set; }
    public int? cache_neg_min_ttl { get; set; }
    public int? cache_neg_max_ttl { get; set; }

    // Captive portals
    public CaptivePortalsDto? captive_portals { get; set; }

    // Local DoH server
    public LocalDohDto? local_doh { get; set; }

    // Logging outputs
    public QueryLogDto? query_log { get; set; }
    public SqliteLogDto? sqlite_log { get; set; }
    public NxLogDto? nx_log { get; set; }

    // Name and IP filtering
    public BlockedNamesDto? blocked_names { get; set; }
    public BlockedIpsDto? blocked_ips { get; set; }
    public AllowedNamesDto? allowed_names { get; set; }
    public AllowedIpsDto? allowed_ips { get; set; }

    // Time schedules and external sources
    public Dictionary<string, ScheduleDto>? schedules { get; set; }
    /// <summary>
    /// Keyed by source name, like schedules above, so each key becomes its own named sub-table.
    /// </summary>
    public Dictionary<string, SourceDto>? sources { get; set; }

    // Workarounds for broken implementations
    public BrokenImplementationsDto? broken_implementations { get; set; }

    // Outbound mTLS and anonymized DNSCrypt
    public DohClientX509AuthDto? doh_client_x509_auth { get; set; }
    public AnonymizedDnsDto? anonymized_dns { get; set; }
    public Dns64Dto? dns64 { get; set; }
    public IpEncryptionDto? ip_encryption { get; set; }

    // Monitoring / web UI
    public MonitoringUiDto? monitoring_ui { get; set; }

    // Preconfigured stamp sources
    public Dictionary<string, StaticEntryDto>? @static { get; set; }
}

/// <summary>
/// One nullable list per weekday; a day left out stays null, which differs from an empty list.
/// </summary>
public sealed class ScheduleDto
{
    public List<TimeRangeDto>? mon { get; set; }
    public List<TimeRangeDto>? tue { get; set; }
    public List<TimeRangeDto>? wed { get; set; }
    public List<TimeRangeDto>? thu { get; set; }
    public List<TimeRangeDto>? fri { get; set; }
    public List<TimeRangeDto>? sat { get; set; }
    public List<TimeRangeDto>? sun { get; set; }
}

public sealed class TimeRangeDto
{
    /// <summary>
    /// Both bounds stay as text; nothing here parses them or checks that after comes before before.
    /// </summary>
    public string? after { get; set; }
    public string? before { get; set; }
}

/// <summary>
/// A source can list several URLs that share one cache file, key, refresh delay, TTL, prefix and
/// format.
/// </summary>
public sealed class SourceDto
{
    public List<string>? urls { get; set; }
    public string? cache_file { get; set; }
    public string? minisign_key { get; set; }
    public int? refresh_delay { get; set; }
    public int? cache_ttl { get; set; }
    public string? prefix { get; set; }
    public string? format { get; set; }
}

public sealed class StaticEntryDto
{
    /// <summary>
    /// The stamp stays as an opaque string; nothing here decodes or checks it.
    /// </summary>
    public string? stamp { get; set; }
}

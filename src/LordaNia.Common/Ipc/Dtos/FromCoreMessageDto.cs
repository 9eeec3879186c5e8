using LordaNia.Common.Ipc.Models;
using System.Text.Json.Serialization;

namespace LordaNia.Common.Ipc.Dtos;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ProxyStateChanged), "proxy_state_changed")]
[JsonDerivedType(typeof(ProtectionLevelChanged), "protection_level_changed")]
[JsonDerivedType(typeof(SuccessMessage), "success_message")]
[JsonDerivedType(typeof(ErrorMessage), "error_message")]
[JsonDerivedType(typeof(DomainLookupResponse), "domain_lookup_response")]
[JsonDerivedType(typeof(StatisticsResponse), "statistics_response")]
[JsonDerivedType(typeof(StatsChanged), "stats_changed")]
[JsonDerivedType(typeof(AppVersionChecked), "app_version_checked")]
[JsonDerivedType(typeof(DomainBlocked), "domain_blocked")]
public abstract record FromCoreMessageDto
{
    public string Id { get; init; }

    public DateTime Timestamp { get; init; }

    protected FromCoreMessageDto()
    {
        Id = Guid.NewGuid().ToString();
        Timestamp = DateTime.UtcNow;
    }
    
    public sealed record ProxyStateChanged(string ProxyState)
        : FromCoreMessageDto;

    public sealed record ProtectionLevelChanged(ProtectionLevel Level)
        : FromCoreMessageDto;

    public sealed record SuccessMessage(string Key)
        : FromCoreMessageDto;

    public sealed record ErrorMessage(string Key)
        : FromCoreMessageDto;

    public sealed record StatisticsResponse(string RequestId, StatisticsSnapshot Snapshot)
        : FromCoreMessageDto;

    public sealed record StatsChanged
        : FromCoreMessageDto;

    public sealed record AppVersionChecked(string State, string RecommendedVersion)
        : FromCoreMessageDto;

    public sealed record DomainBlocked(string Domain)
        : FromCoreMessageDto;

    public sealed record DomainLookupResponse(string RequestId, DomainLookupResult Result)
        : FromCoreMessageDto;
}

using System;
using System.Text.Json.Serialization;

namespace LordaNia.Common.Ipc.Dtos;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(StartProxy), "start_proxy")]
[JsonDerivedType(typeof(StopProxy), "stop_proxy")]
[JsonDerivedType(typeof(KillProxy), "kill_proxy")]
[JsonDerivedType(typeof(SetEulaAgreed), "set_eula_agreed")]
[JsonDerivedType(typeof(ChangeProtectionLevel), "change_protection_level")]
[JsonDerivedType(typeof(PerformDomainLookup), "perform_domain_lookup")]
[JsonDerivedType(typeof(ResyncUi), "resync_ui")]
[JsonDerivedType(typeof(GetStatistics), "get_statistics")]
[JsonDerivedType(typeof(CheckAppVersion), "check_app_version")]
[JsonDerivedType(typeof(Heartbeat), "heartbeat")]
public abstract record ToCoreMessageDto
{
	public string Id { get; init; } = Guid.NewGuid().ToString();
	public DateTime Timestamp { get; init; } = DateTime.UtcNow;

	public sealed record StartProxy(
		bool IsAutomatic = false
	) : ToCoreMessageDto;

	public sealed record StopProxy() : ToCoreMessageDto;

	public sealed record KillProxy() : ToCoreMessageDto;

	public sealed record SetEulaAgreed(
		bool Agreed
	) : ToCoreMessageDto;

	public sealed record ChangeProtectionLevel(
		Models.ProtectionLevel Level
	) : ToCoreMessageDto;

	public sealed record PerformDomainLookup(
		string Url
	) : ToCoreMessageDto;

	public sealed record ResyncUi() : ToCoreMessageDto;

	public sealed record GetStatistics(
		int Page,
		int PageSize
	) : ToCoreMessageDto;

	public sealed record CheckAppVersion() : ToCoreMessageDto;
	public sealed record Heartbeat() : ToCoreMessageDto;
}

/*
 * Registers the DNS firewall engine and everything it depends on: the driver bridge, resolver
 * configuration, SQLite stores, statistics, health probes, the API network client, app-version
 * checking and device registration. Most registrations are singleton factories that read
 * EnvConstants when first resolved, so EnvConstants must be initialized before the container
 * builds them. Registration order does not matter for dependencies, because each factory resolves
 * its dependencies only when it runs. Several hosted workers are added alongside the singletons.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Soltenor.Core.Platform.Configuration;
using Soltenor.Core.Platform.Native;
using Soltenor.Core.ResolverHost.Configuration;
using Soltenor.Core.ResolverHost.Engine;
using Soltenor.Core.ResolverHost.Toml;
using Soltenor.Core.Rules;
using Soltenor.Core.Storage.Service;
using Soltenor.Core.Storage.Shared;
using Soltenor.Core.Storage.Sqlite;
using LordaNia.Common.Crypto;
using LordaNia.Common.Ipc.Service;
using LordaNia.Common.Network.Client;
using LordaNia.Service.Storage;
using LordaNia.Service.Storage.Registration;
using LordaNia.Service.Workflow;
using LordaNia.Service.Workflow.Health;
using LordaNia.Service.Workflow.Registration;

namespace LordaNia.Service;

internal static class ServiceCollectionExtensions
{
	public static IServiceCollection AddLordaNiaEngine(this IServiceCollection services)
	{
		// The bridge to the filter driver gets the driver service name and device path, and writes
		// its own logs under the shared log directory.
		services.AddSingleton(sp => new DnsFilterBridge(
			sp.GetRequiredService<ILogger<DnsFilterBridge>>(),
			EnvConstants.BaseLogDirectory,
			driverServiceName: EnvConstants.DriverServiceName,
			driverDevicePath: EnvConstants.DriverDevicePath));

		// The engine and ResolverConfigurationStore both use the same DnsCrypt configuration file
		// path.
		services.AddSingleton<IDnsFirewallEngine>(sp =>
			new DnsFirewallEngine(
				sp.GetRequiredService<DnsFilterBridge>(),
				Global.DnsCryptConfigurationFilePath,
				logDirectory: EnvConstants.BaseLogDirectory));

		services.AddSingleton<IResolverConfigurationStore>(sp =>
			new ResolverConfigurationStore(
				sp.GetRequiredService<ILogger<ResolverConfigurationStore>>(),
				Global.DnsCryptConfigurationFilePath));

		services.AddSingleton<IDohResolverSelector, DohResolverSelector>();
		services.AddSingleton<IDnsCacheFlusher, DnsCacheFlusher>();

		services.AddSingleton(_ => new SqliteDbPaths(
			EnvConstants.AppName,
			EnvConstants.ServiceOptionsDbFileName,
			EnvConstants.ServiceStatisticsDbFileName));
		services.AddSingleton<IServiceSqliteConnectionFactory, ServiceSqliteConnectionFactory>();
		services.AddSingleton<IProtectionLevelStore, ProtectionLevelStore>();
		services.AddSingleton<IEulaStore, EulaStore>();
		services.AddSingleton<IProtectionStateStore, ProtectionStateStore>();
		services.AddHostedService<AutoStartProtectionWorker>();

		// The repository gets a delegate instead of a connection, so the statistics database
		// connection is fetched from the factory each time it is invoked rather than captured once
		// at registration.
		services.AddSingleton<IStatisticsRepository>(sp =>
			new StatisticsRepository(
				() => sp.GetRequiredService<IServiceSqliteConnectionFactory>().StatisticsDb,
				sp.GetRequiredService<ILogger<StatisticsRepository>>()));
		services.AddHostedService<StatsChangePublisher>();
		services.AddSingleton<IResolverUnreachableWatcher>(sp =>
			new ResolverUnreachableWatcher(
				sp.GetRequiredService<IStatisticsRepository>(),
				sp.GetRequiredService<ILogger<ResolverUnreachableWatcher>>()));
		services.AddSingleton<IDohHealthProbe>(sp =>
			new DohHealthProbe(
				EnvConstants.DohHealthUrl,
				sp.GetRequiredService<ILogger<DohHealthProbe>>()));

		services.AddSingleton<IShieldNetworkClient>(sp =>
			new ShieldNetworkClient(
				CreateApiHttpClient(),
				EnvConstants.ApiLink,
				sp.GetRequiredService<ILogger<ShieldNetworkClient>>()));

		// Depends on ICoreEngine, which is registered further down; this works because the lambda
		// resolves it only when the checker itself is first requested.
		services.AddSingleton<IAppVersionChecker>(sp =>
			new AppVersionChecker(
				sp.GetRequiredService<IServiceIpcTransport>(),
				sp.GetRequiredService<IShieldNetworkClient>(),
				sp.GetRequiredService<ICoreEngine>(),
				CurrentAppVersion(),
				sp.GetRequiredService<ILogger<AppVersionChecker>>()));

		// The API host is listed as a bypass entry next to the local and debug domains.
		services.AddSingleton(sp =>
			new ControlPlaneBypassRules(
				new[] { EnvConstants.ApiLink },
				EnvConstants.LocalDomainBypass,
				EnvConstants.DebugBypassDomains,
				sp.GetRequiredService<ILogger<ControlPlaneBypassRules>>()));

		// The central engine composes all of the singletons above, so resolving it builds most of
		// the graph in one go.
		services.AddSingleton<ICoreEngine>(sp =>
			new RealCoreEngine(
				sp.GetRequiredService<IDnsFirewallEngine>(),
				sp.GetRequiredService<ControlPlaneBypassRules>(),
				sp.GetRequiredService<IProtectionLevelStore>(),
				sp.GetRequiredService<IProtectionStateStore>(),
				sp.GetRequiredService<IEulaStore>(),
				sp.GetRequiredService<IDohResolverSelector>(),
				sp.GetRequiredService<IDnsCacheFlusher>(),
				sp.GetRequiredService<IShieldNetworkClient>(),
				sp.GetRequiredService<IResolverUnreachableWatcher>(),
				sp.GetRequiredService<IDohHealthProbe>(),
				sp.GetRequiredService<ILogger<RealCoreEngine>>()));

		AddDeviceRegistration(services);
		return services;
	}

	private static IServiceCollection AddDeviceRegistration(this IServiceCollection services)
	{
		services.AddSingleton<IRsaKeyPairFactory, RsaKeyPairFactory>();
		services.AddSingleton<IServerPublicKeyParser, ServerPublicKeyParser>();
		services.AddSingleton<IRsaOaepEncryptor, RsaOaepEncryptor>();
		services.AddSingleton<IRsaSigner, RsaSigner>();
		services.AddSingleton<IJwtBuilder, JwtBuilder>();
		services.AddSingleton<TimeProvider>(TimeProvider.System);

		services.AddSingleton<IDeviceInfoProvider>(sp =>
			new DeviceInfoProvider(
				CurrentAppVersion(),
				sp.GetRequiredService<ILogger<DeviceInfoProvider>>()));

		services.AddSingleton<ISecretProtector, DpapiSecretProtector>();

		// Registration data is stored in the same CommonApplicationData subfolder as the audit
		// database, with secrets passed through the DPAPI-backed protector.
		services.AddSingleton<IRegistrationStore>(sp =>
			new FileRegistrationStore(
				RegistrationDataDirectory(),
				sp.GetRequiredService<ISecretProtector>(),
				sp.GetRequiredService<ILogger<FileRegistrationStore>>()));
		services.AddSingleton<IDeviceRegistrationRepository, DeviceRegistrationRepository>();

		services.AddSingleton<IRegisterDeviceUseCase, RegisterDeviceUseCase>();
		services.AddHostedService<DeviceRegistrationWorker>();

		return services;
	}

	/// <summary>
	/// For example, with a CommonApplicationData of C:\ProgramData this yields
	/// C:\ProgramData\&lt;AppName&gt;.
	/// </summary>
	private static string RegistrationDataDirectory()
	{
		var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		return Path.Combine(commonAppData, EnvConstants.AppName);
	}

	// IPv4-only HttpClient for the API host.
	private static HttpClient CreateApiHttpClient() {
		// Proxies are disabled, and every connection is opened by the callback below instead of
		// the default connect logic.
		var handler = new SocketsHttpHandler {
			UseProxy = false,
			ConnectCallback = async (context, cancellationToken) => {
				// An InterNetwork socket can only connect over IPv4, so the host name in
				// DnsEndPoint resolves to an IPv4 address even when IPv6 is available.
				var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) {
					NoDelay = true,
				};
				try {
					await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
					// ownsSocket lets disposal of the returned stream close the socket too.
					return new NetworkStream(socket, ownsSocket: true);
				} catch {
					// On a failed or cancelled connect the socket is disposed here, because no
					// stream yet owns it.
					socket.Dispose();
					throw;
				}
			},
		};
		// Each request gets up to 45 seconds before HttpClient cancels it.
		return new HttpClient(handler) {
			Timeout = TimeSpan.FromSeconds(45),
		};
	}

	/// <summary>
	/// Returns the informational version without build metadata: "1.4.2+abc123" becomes "1.4.2". It
	/// falls back to "0.0.0" when the attribute is missing or blank. The result is compared as an
	/// exact string against server version lists.
	/// </summary>
	private static string CurrentAppVersion()
	{
		var raw = typeof(ServiceCollectionExtensions).Assembly
			.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
			?.InformationalVersion;
		if (string.IsNullOrWhiteSpace(raw)) return "0.0.0";
		var plus = raw.IndexOf('+');
		return plus < 0 ? raw : raw[..plus];
	}
}

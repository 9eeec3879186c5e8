/*
 * Entry point that builds and runs the Windows service host. Environment settings are bound from
 * the "EnvSettings" configuration section into EnvConstants first, because the log directory, pipe
 * name and service name all read from it afterwards. Logging goes to files and to a SQLite audit
 * database. The pipe server, IPC transport, engine services and UI command handling are registered
 * as singletons, and PipeWorker is added to start the pipe when the host runs.
 */
using Soltenor.Core.Platform.Configuration;
using Soltenor.Core.Platform.Logging;
using Soltenor.Core.Storage.Shared;
using Soltenor.Core.Storage.Sqlite;
using LordaNia.Common.Ipc.Service;
using LordaNia.Service;
using LordaNia.Service.Ipc;
using LordaNia.Service.Workflow;
using H.Pipes;
using H.Pipes.AccessControl;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
	Args = args,
	ContentRootPath = AppContext.BaseDirectory,
	EnvironmentName = BuildEnvironment.ResolveName(Assembly.GetExecutingAssembly())
});

var envSettings = new EnvSettings();
builder.Configuration.GetSection("EnvSettings").Bind(envSettings);
// Must run before any EnvConstants value is read below, including the ones read inside
// registration lambdas when they are later resolved.
EnvConstants.Initialize(envSettings);

Directory.CreateDirectory(EnvConstants.BaseLogDirectory);

// Removes the default providers so only the file and SQLite loggers receive output.
builder.Logging.ClearProviders();
builder.Logging.AddDnsFirewallFileLogger(opts =>
{
	opts.BaseDirectory = EnvConstants.BaseLogDirectory;
	opts.CategoryToFile = FileLoggerExtensions.DefaultCategoryMap();
	opts.DisableRotation = true;
});

var auditDbPath = Path.Combine(
	Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
	EnvConstants.AppName,
	EnvConstants.ServiceOptionsDbFileName);

// Only Warning and above reach the database by default. The network client category is lowered to
// Information and routed to its own "NetworkLogs" table.
builder.Logging.AddDnsFirewallSqliteLogger(opts =>
{
	opts.DbPath = auditDbPath;
	opts.MinLevel = LogLevel.Warning;
	opts.CategoryToTable["LordaNia.Common.Network.Client"] = "NetworkLogs";
	opts.CategoryMinLevel["LordaNia.Common.Network.Client"] = LogLevel.Information;
});

builder.Services.AddSingleton<PipeServer<string>>(_ =>
{
	var server = new PipeServer<string>(EnvConstants.PipeName);
	// Pipe ACLs are a Windows-only API, so other platforms get the server with default access.
	if (!OperatingSystem.IsWindows()) return server;
	var pipeSecurity = new PipeSecurity();
	// The built-in Users group gets read/write access so that non-elevated user processes can
	// connect to the service's pipe.
	var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
	pipeSecurity.AddAccessRule(new PipeAccessRule(
		usersSid,
		PipeAccessRights.ReadWrite,
		System.Security.AccessControl.AccessControlType.Allow));

	server.SetPipeSecurity(pipeSecurity);

	server.AddAccessRules(new[]
{
		new PipeAccessRule(
			usersSid,
			PipeAccessRights.ReadWrite,
			System.Security.AccessControl.AccessControlType.Allow)
	});

	server.AllowUsersReadWrite();
	return server;
});

builder.Services.AddSingleton<IServiceIpcTransport, ServiceIpcTransport>();

builder.Services.AddLordaNiaEngine();

builder.Services.AddSingleton<IStatisticsQuery>(sp =>
	new StatisticsQuery(sp.GetRequiredService<IStatisticsRepository>()));

builder.Services.AddSingleton<ICoreEventPublisher, CoreEventPublisher>();
builder.Services.AddSingleton<IUiCommandHandler, UiCommandHandler>();
builder.Services.AddHostedService<PipeWorker>();

builder.Services.AddWindowsService(options =>
{
	options.ServiceName = EnvConstants.CoreServiceName;
});

var host = builder.Build();

// Singletons are otherwise built only on first request, so these two are resolved here to
// construct them before the host starts.
host.Services.GetRequiredService<ICoreEventPublisher>();
host.Services.GetRequiredService<IUiCommandHandler>();

host.Run();

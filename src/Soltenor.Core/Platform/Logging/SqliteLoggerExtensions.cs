/*
 * Adds a SqliteLoggerProvider to the logging builder, built from options that the configure
 * callback fills in before the provider is created, so the provider sees the final values.
 */
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

public static class SqliteLoggerExtensions
{
    // Registers the SqliteLoggerProvider as an ILoggerProvider.
    public static ILoggingBuilder AddDnsFirewallSqliteLogger(
        this ILoggingBuilder builder,
        Action<SqliteLoggerOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(configure);

        var options = new SqliteLoggerOptions();
        configure(options);
        builder.AddProvider(new SqliteLoggerProvider(options));
        return builder;
    }
}

/*
 * Persists the on/off protection switch as a flag in the service database's options store. Reads
 * fall back to disabled on error, and writes log failures without rethrowing, so callers never see
 * storage exceptions.
 */
using Soltenor.Core.Storage.Service;
using Soltenor.Core.Storage.Sqlite;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Storage
{
    public sealed class ProtectionStateStore(IServiceSqliteConnectionFactory connections, ILogger<ProtectionStateStore> logger) : IProtectionStateStore
    {
        private readonly IServiceSqliteConnectionFactory _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        private readonly ILogger<ProtectionStateStore> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        public bool IsEnabled()
        {
            try
            {
                // Disabled is both the passed default and the error fallback, so a missing or
                // broken store leaves protection off.
                return OptionsStore.TryReadBool(_connections.ServiceDb, ShieldOptionKey.ProtectionEnabled, defaultValue: false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read protection-enabled flag; defaulting to false");
                return false;
            }
        }

        public void SetEnabled(bool enabled)
        {
            try
            {
                // Stored as "True" or "False", the text that bool.ToString produces.
                OptionsStore.WriteValue(_connections.ServiceDb, ShieldOptionKey.ProtectionEnabled, enabled.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist protection-enabled flag {Enabled}", enabled);
            }
        }
    }
}

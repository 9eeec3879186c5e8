/*
 * Persists whether the EULA was accepted as a flag in the service database's options store. A read
 * error is treated as not agreed, and a write error is logged but not rethrown.
 */
using Soltenor.Core.Storage.Service;
using Soltenor.Core.Storage.Sqlite;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Storage
{
    public sealed class EulaStore(IServiceSqliteConnectionFactory connections, ILogger<EulaStore> logger) : IEulaStore
    {
        private readonly IServiceSqliteConnectionFactory _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        private readonly ILogger<EulaStore> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        public bool GetHasAgreed()
        {
            try
            {
                // False is passed as the default, matching the fallback used when the read throws.
                return OptionsStore.TryReadBool(_connections.ServiceDb, ShieldOptionKey.HasAgreedToEULA, defaultValue: false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read EULA agreement; defaulting to false");
                return false;
            }
        }

        public void SetHasAgreed(bool agreed)
        {
            try
            {
                // The flag is stored as the bool's text, "True" or "False"; if the write fails,
                // the caller is not told.
                OptionsStore.WriteValue(_connections.ServiceDb, ShieldOptionKey.HasAgreedToEULA, agreed.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist EULA agreement {Agreed}", agreed);
            }
        }
    }
}

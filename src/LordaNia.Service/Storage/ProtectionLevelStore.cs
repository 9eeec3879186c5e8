/*
 * Stores the protection level as its enum name in the service database's options store and reads
 * it back. Reads fall back to Off when the value is absent, unparsable or unreadable, and write
 * errors are logged, not rethrown.
 */
using LordaNia.Common.Ipc.Models;
using Soltenor.Core.Storage.Service;
using Soltenor.Core.Storage.Sqlite;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Storage
{
    public sealed class ProtectionLevelStore(IServiceSqliteConnectionFactory connections, ILogger<ProtectionLevelStore> logger) : IProtectionLevelStore
    {
        /// <summary>
        /// A single fallback shared by both the parse-failure path and the exception path of Get.
        /// </summary>
        private const ProtectionLevel DefaultLevel = ProtectionLevel.Off;

        private readonly IServiceSqliteConnectionFactory _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        private readonly ILogger<ProtectionLevelStore> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        public ProtectionLevel Get()
        {
            try
            {
            string? raw = OptionsStore.ReadValue(_connections.ServiceDb, ShieldOptionKey.ProtectionLevel);
                // Parsing ignores case, so a stored "off" or "OFF" both map to Off; a null raw
                // value fails to parse and also yields the default.
                return Enum.TryParse(raw, ignoreCase: true, out ProtectionLevel parsed)
                    ? parsed
                    : DefaultLevel;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read protection level; defaulting to {Default}", DefaultLevel);
                return DefaultLevel;
            }
        }

        public void Set(ProtectionLevel level)
        {
            try
            {
            // Writing the enum name keeps the value readable by the case-insensitive parse in Get.
            OptionsStore.WriteValue(_connections.ServiceDb, ShieldOptionKey.ProtectionLevel, level.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist protection level {Level}", level);
            }
        }
    }
}

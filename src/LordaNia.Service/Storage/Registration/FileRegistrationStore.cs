/*
 * Keeps one device registration record in a single file. Save serializes the record to JSON,
 * passes the bytes through the secret protector and overwrites the file; Load reverses those
 * steps, and Clear deletes the file. A lock object serializes the three operations within one
 * instance. Load turns a missing or unreadable file into null, while Save and Clear log and
 * rethrow, so callers see write failures but never read failures.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Storage.Registration
{
    public sealed record RegistrationRecord
    {
        public required string DeviceId { get; init; }
        public required string Secret { get; init; }
        /// <summary>
        /// Raw key bytes; System.Text.Json writes a byte array as a Base64 string, so the JSON
        /// stays text before protection.
        /// </summary>
        public required byte[] PrivateKeyPkcs8 { get; init; }
        public string? ServerPublicKeyBase64 { get; init; }
        public DateTimeOffset? LastCheckInAt { get; init; }
    }

    // JSON file encrypted at rest under DPAPI LocalMachine scope.
    // Single-record store: one device = one identity.
    public sealed class FileRegistrationStore : IRegistrationStore
    {
        private const string FileName = "registration.dat";

        private readonly string _filePath;
        private readonly ISecretProtector _protector;
        private readonly ILogger<FileRegistrationStore> _logger;
        /// <summary>
        /// Serializes access to the file so that, within this instance, a Load cannot run in the
        /// middle of a Save or Clear.
        /// </summary>
        private readonly object _gate = new();

        // The file lives in the given data directory, next to the rest of the
        // service's runtime state.
        public FileRegistrationStore(string dataDirectory, ISecretProtector protector, ILogger<FileRegistrationStore> logger)
        {
            // A blank directory is rejected here instead of producing a path relative to the
            // working directory.
            ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
            _filePath = Path.Combine(dataDirectory, FileName);
            _protector = protector ?? throw new ArgumentNullException(nameof(protector));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public RegistrationRecord? Load()
        {
            lock (_gate)
            {
                if (!File.Exists(_filePath))
                {
                    return null;
                }

                try
                {
                    byte[] cipher = File.ReadAllBytes(_filePath);
                    // Any exception from decryption or deserialization is caught below and
                    // reported as unregistered (null).
                    byte[] plain = _protector.Unprotect(cipher);
                    // Reflection-based serialization (no source-generated JsonSerializerContext).
                    return JsonSerializer.Deserialize<RegistrationRecord>(plain);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to read registration store; treating as unregistered.");
                    return null;
                }
            }
        }

        public void Save(RegistrationRecord record)
        {
            ArgumentNullException.ThrowIfNull(record);

            lock (_gate)
            {
                try
                {
                    string? dir = Path.GetDirectoryName(_filePath);
                    // Creating the directory first lets Save succeed on first run, when the data
                    // directory may not exist yet.
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Reflection-based serialization (no source-generated JsonSerializerContext).
                    byte[] plain = JsonSerializer.SerializeToUtf8Bytes(record);
                    byte[] cipher = _protector.Protect(plain);
                    File.WriteAllBytes(_filePath, cipher);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to persist registration store.");
                    // Rethrown after logging so that a caller does not treat the registration as
                    // saved.
                    throw;
                }
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                try
                {
                    if (File.Exists(_filePath))
                    {
                        File.Delete(_filePath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to clear registration store.");
                    throw;
                }
            }
        }
    }
}

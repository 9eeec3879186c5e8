/*
 * Exercises FileRegistrationStore in a fresh temporary directory for each test instance,
 * protecting secrets with DpapiSecretProtector. Every step builds a new store, so each Load reads
 * the file on disk. The tests check a save-load round trip, that the secret is not stored as plain
 * text, that Clear removes the record, and that a corrupted file loads as no registration.
 */
using LordaNia.Service.Storage.Registration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LordaNia.Tests.Service;

public sealed class RegistrationStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lordania-registration-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private FileRegistrationStore Store() =>
        new(_dir, new DpapiSecretProtector(), NullLogger<FileRegistrationStore>.Instance);

    private static readonly RegistrationRecord Record = new()
    {
        DeviceId = "device-1", Secret = "s3cret", PrivateKeyPkcs8 = [1, 2, 3], ServerPublicKeyBase64 = "AAAA",
        LastCheckInAt = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero),
    };

    [Fact]
    public void The_record_round_trips_encrypted_at_rest_and_Clear_removes_it()
    {
        Store().Save(Record);

        var saved = Store().Load();
        Assert.Equal((Record.DeviceId, Record.Secret, Record.LastCheckInAt), (saved!.DeviceId, saved.Secret, saved.LastCheckInAt));
        Assert.Equal(Record.PrivateKeyPkcs8, saved.PrivateKeyPkcs8);
        // The plain secret text must not appear anywhere in the stored file.
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(_dir, "registration.dat")));

        Store().Clear();
        Assert.Null(Store().Load());
    }

    [Fact]
    public void A_tampered_file_reads_as_unregistered()
    {
        Store().Save(Record);
        var path = Path.Combine(_dir, "registration.dat");
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte is enough to make the protected content invalid.
        bytes[^1] ^= 0x01;
        File.WriteAllBytes(path, bytes);

        // The damaged file must give null instead of an exception.
        Assert.Null(Store().Load());
    }
}

/*
 * Loads, saves and clears the stored device registration record.
 */
namespace LordaNia.Service.Storage.Registration;

/// <summary>Persists the registered-device record.</summary>
public interface IRegistrationStore
{
    RegistrationRecord? Load();
    void Save(RegistrationRecord record);
    void Clear();
}

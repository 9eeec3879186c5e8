/*
 * Exposes device, operating system, organization and app version strings used as the device's
 * registration properties.
 */
namespace LordaNia.Service.Workflow.Registration;

/// <summary>Provides the device properties used for registration.</summary>
public interface IDeviceInfoProvider
{
    string DeviceId { get; }
    string DeviceName { get; }
    string Os { get; }
    string OsSubclass { get; }
    string DeviceArchitecture { get; }
    string DeviceInfo { get; }
    string Organization { get; }
    string AppVersion { get; }
}

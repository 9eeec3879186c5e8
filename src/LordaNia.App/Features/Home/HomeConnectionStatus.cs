/*
 * Lists the home screen's connection states: four lifecycle states followed by four error states.
 */
namespace LordaNia.App.Features.Home;

public enum HomeConnectionStatus
{
    NotConnected,
    Connecting,
    Connected,
    Disconnecting,

    // Error states - distinguished by cause
    ServiceFilesMissing,
    CoreServiceStopped,
    NotRunningAsAdmin,
    ServiceUnreachable
}

/*
 * Lists server availability states; AwaitingConnection is value 0, the default.
 */
namespace CyteZa.Launcher.Contracts
{
    public enum ServerAvailabilityState
    {
        AwaitingConnection,
        Checking,
        Online,
        Unavailable,
        Maintenance,
        QueryFailed
    }
}

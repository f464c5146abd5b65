/*
 * Two display choices, windowed or fullscreen, with no other values defined.
 */
namespace CyteZa.Launcher.Contracts
{
    public enum DisplayModeOption
    {
        Windowed,
        Fullscreen
    }
}

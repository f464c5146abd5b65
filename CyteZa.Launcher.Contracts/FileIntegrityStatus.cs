/*
 * Lists the outcomes of one file integrity check; Valid is value 0.
 */
namespace CyteZa.Launcher.Contracts
{
    public enum FileIntegrityStatus
    {
        Valid,
        FileNotFound,
        HashMismatch,
        FileLocked,
        ReadError
    }
}

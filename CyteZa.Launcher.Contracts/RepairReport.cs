/*
 * Holds the outcome of a verification and repair run: a success flag, counts of scanned, damaged
 * or missing, and preserved personal files, and a message.
 */
namespace CyteZa.Launcher.Contracts
{
    public sealed class RepairReport
    {
        public bool Succeeded { get; set; }
        public int TotalFilesScanned { get; set; }
        public int CorruptedOrMissingFilesIdentified { get; set; }
        public int ProtectedPersonalFilesPreserved { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until set; Message reads and writes this same value.
        /// </summary>
        public string SummaryMessage { get; set; }

        // Aliases of the properties above
        public int TotalFilesChecked { get => TotalFilesScanned; set => TotalFilesScanned = value; }
        /// <summary>
        /// Setting either name changes the single stored count.
        /// </summary>
        public int CorruptedOrMissingCount { get => CorruptedOrMissingFilesIdentified; set => CorruptedOrMissingFilesIdentified = value; }
        public int PersonalFilesPreservedCount { get => ProtectedPersonalFilesPreserved; set => ProtectedPersonalFilesPreserved = value; }
        public string Message { get => SummaryMessage; set => SummaryMessage = value; }
    }
}

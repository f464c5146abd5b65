/*
 * Declares receipt storage for each client root directory: one call records a receipt, one lists
 * all receipts, and one checks a single transaction.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Persists committed update receipts in an append-only ledger.
    /// </summary>
    public interface ITransactionReceiptStore
    {
        /// <summary>
        /// Looks up by transaction ID, so a caller can tell that a transaction has already
        /// completed.
        /// </summary>
        Task<bool> HasCompletedReceiptAsync(string clientRootDir, string transactionId, CancellationToken cancellationToken);
        Task RecordReceiptAsync(string clientRootDir, TransactionReceipt receipt, CancellationToken cancellationToken);
        Task<IReadOnlyList<TransactionReceipt>> GetAllReceiptsAsync(string clientRootDir, CancellationToken cancellationToken);
    }
}

/*
 * Holds one batch row as plain settable properties, and writes every field on one line for
 * logging. Nothing here checks the values. A DateTime left unset prints as 0001-01-01 00:00:00,
 * and the Y/N flags and TypeCAB stay the raw strings the row held.
 */
using System;

namespace PaymentProcessing.Models.Processors
{
    /// <summary>
    /// ACH or card batch (AR_ACH_Batch) linked by DepositBatchId to the deposit batch it posts to;
    /// Returned and Closed are "Y"/"N" strings, TypeCAB is "A" (ACH) or "C" (card).
    /// </summary>
    public class ACHBatch
    {
        public string BatchCode { get; set; }
        public DateTime SubmittedDate { get; set; }
        public string SubmittedBy { get; set; }
        public string Returned { get; set; }
        public DateTime PostedDate { get; set; }
        public string PostedBy { get; set; }
        public int DepositBatchId { get; set; }
        public string ArchiveFileName { get; set; }
        public string TypeCAB { get; set; }
        public string Closed { get; set; }
        public string BranchCode { get; set; }
        public DateTime HoldDate { get; set; }
        public string MerchantId { get; set; }
        public string FundingId { get; set; }
        public string FundingStatus { get; set; }
        public DateTime FundingDate { get; set; }

        /// <summary>
        /// Single-line dump of all fields for logs.
        /// </summary>
        public override string ToString()
        {
            // Each date uses the same custom pattern, so the fields read alike in a log line. A
            // null string field prints as nothing: a batch without funding shows "FundingId: ,
            // FundingStatus: , " rather than throwing.
            return
                $"{nameof(BatchCode)}: {BatchCode}, " +
                $"{nameof(SubmittedDate)}: {SubmittedDate:yyyy-MM-dd HH:mm:ss}, " +
                $"{nameof(SubmittedBy)}: {SubmittedBy}, " +
                $"{nameof(Returned)}: {Returned}, " +
                $"{nameof(PostedDate)}: {PostedDate:yyyy-MM-dd HH:mm:ss}, " +
                $"{nameof(PostedBy)}: {PostedBy}, " +
                $"{nameof(DepositBatchId)}: {DepositBatchId}, " +
                $"{nameof(ArchiveFileName)}: {ArchiveFileName}, " +
                $"{nameof(TypeCAB)}: {TypeCAB}, " +
                $"{nameof(Closed)}: {Closed}, " +
                $"{nameof(BranchCode)}: {BranchCode}, " +
                $"{nameof(HoldDate)}: {HoldDate:yyyy-MM-dd HH:mm:ss}, " +
                $"{nameof(MerchantId)}: {MerchantId}, " +
                $"{nameof(FundingId)}: {FundingId}, " +
                $"{nameof(FundingStatus)}: {FundingStatus}, " +
                $"{nameof(FundingDate)}: {FundingDate:yyyy-MM-dd HH:mm:ss}";
        }
    }
}

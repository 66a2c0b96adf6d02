/*
 * Plain data holder for a deposit batch, keeping a tape total beside the entered amount, with a
 * ToString that writes every field on one line.
 */
using System;

namespace PaymentProcessing.Models.Deposits
{
    public class DepositBatch
    {
        public int DepositBatchId { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Y/N text flag; a new batch starts as N.
        /// </summary>
        public string ReadyToDeposit { get; set; } = "N";
        public string Description { get; set; }
        public string Memo { get; set; }
        public string CreatedBy { get; set; } = "";
        public decimal TapeTotal { get; set; }
        public decimal EnteredAmount { get; set; }
        public bool IsDeposited { get; set; }

        public override string ToString()
        {
            // Date uses a sortable 24-hour pattern and both money fields the current culture's
            // currency format, so a TapeTotal of 1250.5 shows as $1,250.50 under en-US.
            return
                $"{nameof(DepositBatchId)}: {DepositBatchId}, " +
                $"{nameof(Date)}: {Date:yyyy-MM-dd HH:mm:ss}, " +
                $"{nameof(ReadyToDeposit)}: {ReadyToDeposit}, " +
                $"{nameof(Description)}: {Description}, " +
                $"{nameof(Memo)}: {Memo}, " +
                $"{nameof(CreatedBy)}: {CreatedBy}, " +
                $"{nameof(TapeTotal)}: {TapeTotal:C}, " +
                $"{nameof(EnteredAmount)}: {EnteredAmount:C}, " +
                $"{nameof(IsDeposited)}: {IsDeposited}";
        }
    }
}

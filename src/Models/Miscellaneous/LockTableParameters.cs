/*
 * Parameters and result of a table-lock request: defaults come from PaymentProcessingConstants,
 * while LockTableId and ErrMsg hold the outcome.
 */
using PaymentProcessing.Utility;

namespace PaymentProcessing.Models.Miscellaneous
{
    public class LockTableParameters
    {
        public string Code { get; set; } = "";
        public string UserCode { get; set; } = "";
        public string TableName { get; set; } = PaymentProcessingConstants.LockTableTableNameTx;
        public string Form { get; set; } = "";
        public string Description { get; set; } = PaymentProcessingConstants.LockTableDescription;
        public string TableOrProcedure { get; set; } = PaymentProcessingConstants.LockTableTableOrProc;
        public int ApplicationId { get; set; } = PaymentProcessingConstants.LockTableApplicationId;
        public string ErrMsg { get; set; } = "";
        public int LockTableId { get; set; }

        /// <summary>
        /// A lock counts as acquired only when LockTableId is positive, so the default 0 or any
        /// negative id means it was not.
        /// </summary>
        public bool LockAcquired()
        {
            return LockTableId > 0;
        }
    }
}

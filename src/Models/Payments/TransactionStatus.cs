using System;

namespace PaymentProcessing.Models.Payments
{
    /// <summary>
    /// General transaction status for a transaction.
    /// </summary>
    public enum TransactionStatus
    {
        /// <summary>
        /// Transactions that were sent to processors during a restart
        /// </summary>
        Orphaned = -2,

        /// <summary>
        /// No status assigned.
        /// </summary>
        None = -1,

        /// <summary>
        /// Ready to be submitted
        /// </summary>
        Ready = 0,

        /// <summary>
        /// Approved by processor
        /// </summary>
        Approved = 1,

        /// <summary>
        /// Approved, and the funds are in the account
        /// </summary>
        Settled = 2,

        /// <summary>
        /// Transaction has been refunded.
        /// </summary>
        Refunded = 100,

        /// <summary>
        /// Transaction has been voided.
        /// </summary>
        Voided = 101,

        /// <summary>
        /// System Response Type of R infers the transaction was Rejected by our Processor and below the following values are Qualelix UAIM Response values.
        /// </summary>
        Rejected = 1000,

        /// <summary>
        /// Previously Funded
        /// </summary>
        PreviouslyFunded = 1001
    }
}

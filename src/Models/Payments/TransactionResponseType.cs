using System;

namespace PaymentProcessing.Models.Payments
{
    public enum TransactionResponseType
    {
        /// <summary>
        /// X has the value -1 and is the only negative value, so it sits apart from the B to Z
        /// codes.
        /// </summary>
        X = -1,

        /// <summary>
        /// Transaction Batched
        /// </summary>
        B = 0,

        /// <summary>
        /// Transaction Failed
        /// </summary>
        F = 1,

        /// <summary>
        /// Transaction Rejected
        /// </summary>
        R = 2,

        /// <summary>
        /// Unknown
        /// </summary>
        U = 3,

        /// <summary>
        /// Transaction Void
        /// </summary>
        V = 4,

        /// <summary>
        /// Transaction Success
        /// </summary>
        Z = 5
    }
}

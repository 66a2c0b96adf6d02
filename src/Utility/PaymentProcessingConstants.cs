/*
 * Holds shared literal values for payment processing: record-id and sentinel numbers, a masking
 * string, file-name and log prefixes, a date kept as NullDate, and the table names, description,
 * type flag and application id used for lock-table entries.
 */
using System;

namespace PaymentProcessing.Utility
{
    internal class PaymentProcessingConstants
    {
        public const int OneRecordId = 1;
        public const int NegativeOne = -1;
        public const string FourAsterisks = "****";
        public const string RoutingNumberFileNamePrefix = "RoutingNumbers";
        public const string LogMessagePrefix = "QualelixPaymentProcessing: ";

        /// <summary>
        /// NullDate is a static field rather than a const because a DateTime cannot be a
        /// compile-time constant.
        /// </summary>
        public static DateTime NullDate = new DateTime(1899, 12, 30);

        public const string LockTableTableNameTx = "AR ACH";
        public const string LockTableTableNameBatch = "AR ACH BATCH";
        public const string LockTableDescription = "Qualelix Payment Processing";
        public const string LockTableTableOrProc = "T";
        public const int LockTableApplicationId = 5;
    }
}

/*
 * Holds one reconciliation run: its id, payment company, transaction time window, outcome flag and
 * count of consecutive failures.
 */
using System;

namespace PaymentProcessing.Data.PaymentCompanies
{
    public class ReconciliationData
    {
        public int ReconciliationId { get; set; }

        public int PaymentCompanyId { get; set; }

        public DateTime TransactionStartTime { get; set; }

        public DateTime TransactionEndTime { get; set; }

        public bool Status { get; set; }

        public int ConsecutiveFailures { get; set; }
    }
}

/*
 * A payment entry for a customer and job, typed by DetailType, holding the full Amount beside
 * UsedAmount and UsedDate, plus deposit date and branch.
 */
using System;

namespace PaymentProcessing.Models.Deposits
{
    public class PaymentApplication
    {
        public DetailType DetailType { get; set; }
        public int Id { get; set; }

        public int CustomerId { get; set; }

        public string CustomerNumber { get; set; }

        public DateTime DepositDate { get; set; }

        public string JobNumber { get; set; }

        public decimal Amount { get; set; }

        public decimal UsedAmount { get; set; }

        public int BranchId { get; set; }
        public DateTime UsedDate { get; set; }
    }
}

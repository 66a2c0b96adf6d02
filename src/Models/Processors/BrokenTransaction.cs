/*
 * BrokenTransaction is a plain data holder for one transaction's id, customer, type, amount,
 * status and dates, with no behavior of its own; none of its dates can be null.
 */
using System;


namespace PaymentProcessing.Models.Processors
{
    public class BrokenTransaction
    {
        public int AchId { get; set; }

        public int CustomerId { get; set; }

        public DateTime EnteredDate { get; set; }

        public string Description { get; set; }

        public string CreditCard { get; set; }

        public string TypeUaim { get; set; }

        public decimal Amount { get; set; }

        public DateTime SubmitDate { get; set; }

        public string Status { get; set; }

        public DateTime SettledDate { get; set; }
    }
}

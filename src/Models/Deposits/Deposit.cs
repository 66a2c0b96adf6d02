/*
 * A deposit record whose Items and Amount are not stored but read through from an attached
 * IDepositSummary; with no summary attached both report zero.
 */
using System;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Models.Deposits
{
    public class Deposit : IDepositSummary
    {
        /// <summary>
        /// Set internally to supply the totals; replacing it changes Items and Amount immediately.
        /// </summary>
        protected internal IDepositSummary DespositSummary { get; set; }

        public int Items
        {
            get { return DespositSummary == null ? 0 : DespositSummary.Items; }
        }

        public decimal Amount
        {
            get { return DespositSummary == null ? 0 : DespositSummary.Amount; }
        }

        public int Id { get; set; }

        public DateTime DepositDate { get; set; }

        public string Description { get; set; }

        public string BankAccount { get; set; }

        public bool Reconciled { get; set; }

        public DateTime ReconcileDate { get; set; }
    }
}

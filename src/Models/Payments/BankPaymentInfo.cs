/*
 * Represents a bank-account payment method on top of PaymentInfo. It reports PaymentType.Bank and
 * is never a credit card. BankCode is a trimmed view over the inherited RoutingNumber, and
 * SavingsOrChecking maps one-letter codes to and from AccountType. OnClear runs at the end of
 * PaymentInfo.Clear to reset the bank-specific fields.
 */
using System;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Models.Payments
{
    public sealed class BankPaymentInfo : PaymentInfo
    {
        #region IPaymentInfo Members
        public override PaymentProcessing.Processors.PaymentType PaymentType
        {
            get { return PaymentType.Bank; }
        }

        public bool Scanned { get; set; }
        public bool PrenoteRequired { get; set; }
        public bool PrenoteDone { get; set; }

        /// <summary>
        /// Shares storage with RoutingNumber and trims on both set and get, so " 123 " is stored
        /// and read back as "123", and null stays null.
        /// </summary>
        public string BankCode {
            get { return this.RoutingNumber == null ? null : this.RoutingNumber.Trim(); }
            set { this.RoutingNumber = value == null ? null : value.Trim(); }
        }
        public string CheckNumber { get; set; }
        public BankAccountType AccountType { get; set; }

        public override string SavingsOrChecking
        {
            // Only "S" and "C" are recognised. Any other input, including null or a lowercase "s",
            // becomes AnyType, which this getter then reports as "?".
            get => this.AccountType == BankAccountType.Savings ? "S" : this.AccountType == BankAccountType.Checking ? "C" : "?";

            set {
                this.AccountType = value == "S" ? BankAccountType.Savings : value == "C" ? BankAccountType.Checking : BankAccountType.AnyType;
            }
        }

        public override bool IsCreditCard
        {
            get { return false; }
        }

        protected override void OnClear()
        {
            this.Scanned = false;
            this.PrenoteRequired = false;
            this.PrenoteDone = false;
            // Goes through the BankCode setter, so RoutingNumber becomes an empty string, not
            // null.
            this.BankCode = string.Empty;
            this.AccountType = BankAccountType.AnyType;
        }

        #endregion
    }
}

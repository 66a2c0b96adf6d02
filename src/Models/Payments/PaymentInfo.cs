/*
 * Base for stored payment methods. It holds the shared customer, scheduling and display fields and
 * leaves PaymentType, IsCreditCard and OnClear to subclasses. The account number is never kept as
 * given: Encrypt stores the last four characters plus a digit-by-digit substitution of the number.
 * Decrypt reverses the substitution only when the caller passes the day code that
 * GetQualelixDayCode derives from today's date. BitOptions packs four allow flags into one
 * nullable integer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PaymentProcessing.Data;
using PaymentProcessing.Processors;
using PaymentProcessing.Extensions;

namespace PaymentProcessing.Models.Payments
{
    public abstract class PaymentInfo : IDataItem, ICustomerPaymentInfo, IPaymentInfo
    {
        #region IPaymentInfo Members

        public int Id { get; set; }
        public string CustomerNumber { get; set; }
        [DisplayName("Name")]
        public string AccountName { get; set; }
        public string Token { get; set; }
        public string EncryptedNumber { get; set; }
        [DisplayName("Auto")]
        public bool UseForAutoProcess { get; set; }
        public int AutoProcessDay { get; set; }
        public bool UseForNonRecurAuto { get; set; }
        public double? MaxNonRecurAmount { get; set; }
        public int CustomerBillId { get; set; }
        public int DaysPastInvoiceToHold { get; set; }
        [DisplayName("Number")]
        public string LastFourDigits { get; set; }
        public string PaymentMethod { get; set; }
        public string MerchantId { get; set; }
        public string ExpirationMonth { get; set; }
        public string ExpirationYear { get; set; }

        [DisplayName("Expiration")]
        public string CardExpirationDate
        {
            get
            {
                if (String.IsNullOrEmpty(this.ExpirationMonth) || String.IsNullOrEmpty(this.ExpirationYear))
                    return null;
                // Month and year are parsed as integers and padded to at least two digits, so "3"
                // and "27" give "03/27". A four-digit year stays whole, giving "03/2027", and
                // non-numeric text throws FormatException.
                return String.Format("{0:00}/{1:00}", Convert.ToInt32(this.ExpirationMonth), Convert.ToInt32(this.ExpirationYear));
            }
        }

        public string SecurityCode { get; set; }
        public string ProcurementCode { get; set; }
        public string OrderNumber { get; set; }
        public decimal TaxAmount { get; set; }
        public string CardType { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// A set bit means the matching option is disallowed, so null or 0 allows everything.
        /// </summary>
        public int? BitOptions { get; set; }

        /// <summary>
        /// The four flags use bits 1, 2, 4 and 8. Each setter treats null as 0 and always leaves
        /// BitOptions non-null. For example, starting from null, setting OptAllowMisc to false
        /// stores 8, and OptAllowInvoice still reads true.
        /// </summary>
        public bool OptAllowInvoice
        {
            get { return (this.BitOptions.GetValueOrDefault() & 1) == 0; }
            set { this.BitOptions = value ? this.BitOptions.GetValueOrDefault() & ~1 : this.BitOptions.GetValueOrDefault() | 1; }
        }
        public bool OptAllowAdvanceDeposit
        {
            get { return (this.BitOptions.GetValueOrDefault() & 2) == 0; }
            set { this.BitOptions = value ? this.BitOptions.GetValueOrDefault() & ~2 : this.BitOptions.GetValueOrDefault() | 2; }
        }

        public bool OptAllowUnappliedCash
        {
            get { return (this.BitOptions.GetValueOrDefault() & 4) == 0; }
            set { this.BitOptions = value ? this.BitOptions.GetValueOrDefault() & ~4 : this.BitOptions.GetValueOrDefault() | 4; }
        }

        public bool OptAllowMisc
        {
            get { return (this.BitOptions.GetValueOrDefault() & 8) == 0; }
            set { this.BitOptions = value ? this.BitOptions.GetValueOrDefault() & ~8 : this.BitOptions.GetValueOrDefault() | 8; }
        }

        public abstract PaymentProcessing.Processors.PaymentType PaymentType { get; }
        public bool IsAccountNumberEncrypted
        {
            get { return !String.IsNullOrEmpty(this.EncryptedNumber); }
        }
        string IPaymentInfo.PostalCode { get; set; }
        public abstract bool IsCreditCard { get; }
        public virtual string SavingsOrChecking { get; set; }
        public virtual string RoutingNumber { get; set; }
        public string CustomerToken { get; set; }
        public bool IsCommercial { get; set; }

        #endregion IPaymentInfo Members

        /// <summary>
        /// Index i of this key is the character stored for digit i. The key must keep ten distinct
        /// characters so that IndexOf in Decrypt maps each one back to a single digit.
        /// </summary>
        private const string _CIPHERKEY = "0BCDFGHPQR";

        /// <summary>
        /// Only the rightmost four characters are kept in clear, and only when the input has at
        /// least four; otherwise LastFourDigits keeps its old value. Non-digits are dropped before
        /// substitution, so "1234-5678" and "12345678" encrypt alike. A null number stores an empty
        /// EncryptedNumber.
        /// </summary>
        public void Encrypt(string number)
        {
            const string cipherKey = _CIPHERKEY;
            string cipherText = "";
            if (number != null)
            {
                // can't save clear number, set last 4 digits
                if (number.Length >= 4)
                    this.LastFourDigits = number.Right(4);
                foreach (char c in number)
                {
                    if (Char.IsDigit(c))
                    {
                        cipherText += cipherKey[Convert.ToInt32(c.ToString())];
                    }
                }
            }
            this.EncryptedNumber = cipherText;
        }

        /// <summary>
        /// Maps each stored character back to its position in the key and joins the positions. It
        /// expects a non-null EncryptedNumber, which Encrypt and Clear both leave behind.
        /// </summary>
        internal string Decrypt()
        {
            string number = "";
            foreach (char c in this.EncryptedNumber)
            {
                number += _CIPHERKEY.IndexOf(c).ToString();
            }
            return number;
        }

        /// <summary>
        /// A wrong password returns an empty string instead of throwing, so callers cannot tell a
        /// failed check from an empty number.
        /// </summary>
        public string Decrypt(string password)
        {
            string today = GetQualelixDayCode();
            if (password == today)
                return Decrypt();
            return String.Empty;
        }

        /// <summary>
        /// Throws in every case; the overload that takes a key is the one that returns a number.
        /// </summary>
        public string GetAccountNumber()
        {
            throw new System.InvalidOperationException();
        }

        public string GetAccountNumber(string decryptionKey)
        {
            return this.Decrypt(decryptionKey);
        }

        /// <summary>
        /// Resets the shared fields, using 1 for AutoProcessDay and CustomerBillId, and then calls
        /// OnClear last so subclass resets run after them. Fields not listed here, such as
        /// BitOptions and the card expiry, keep their values unless OnClear resets them.
        /// </summary>
        public void Clear()
        {
            this.Id = 0;
            this.CustomerNumber = string.Empty;
            this.AccountName = string.Empty;
            this.Token = string.Empty;
            this.EncryptedNumber = string.Empty;
            this.UseForAutoProcess = false;
            this.AutoProcessDay = 1;
            this.UseForNonRecurAuto = false;
            this.MaxNonRecurAmount = null;
            this.CustomerBillId = 1;
            this.DaysPastInvoiceToHold = 0;
            this.LastFourDigits = string.Empty;
            this.PaymentMethod = string.Empty;
            this.MerchantId = string.Empty;
            this.OnClear();
        }

        protected abstract void OnClear();

        #region helper methods

        /// <summary>
        /// Squares the number of days between a fixed reference date and DateTime.Today, formats
        /// the result with ToString, and drops its first four characters. The expected password
        /// therefore depends on the local current date.
        /// </summary>
        private string GetQualelixDayCode()
        {
            string today = Math.Pow(DateTime.Today.Subtract(new DateTime(1963, 12, 3)).TotalDays, 2).
                ToString().Substring(4);
            return today;
        }
        #endregion
    }
}

/*
 * A payment transaction that serves three views at once: its own public properties, the
 * processor-facing IProcessorTransaction and ITransactionInfo, and ITransPostingInfo for posting.
 * Most explicit interface members forward to a few shared stores: Id backs ReferenceId and both
 * AchId members, Amount backs AuthorizationAmount and InvoiceAmount, IsCredit backs Action and
 * ShouldCreditCustomer, and card and billing fields forward to PaymentInfo and BillingAddrInfo.
 * Processor results land in AuthorizationCode, TraceNumber, AvsResponse and the two
 * TransactionResponse slots.
 */
using System;
using System.ComponentModel;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Models.Payments
{
    public class Transaction : IProcessorTransaction, ITransactionInfo, ITransPostingInfo
    {
        public int Id { get; set; }
        public DateTime Entered { get; set; }
        public string Description { get; set; }

        [DisplayName("Amount")]
        public decimal Amount { get; set; }

        [DisplayName("Type Code")]
        public DetailType TypeUIAM { get; set; }

        [DisplayName("Type")]
        public string TypeName
        {
            get
            {
                switch (TypeUIAM)
                {
                    case DetailType.UnappliedCash:
                        return "Unapplied Cash";
                    case DetailType.AdvancedDeposit:
                        return "Advance Deposit";
                    case DetailType.Invoice:
                        return "Invoice";
                    case DetailType.Miscellaneous:
                        return "Miscellaneous";
                }

                return "";
            }
        }

        [DisplayName("Invoice #")]
        public int InvoiceNumber { get; set; }

        public string ProcurementCode { get; set; }
        public string OrderNumber { get; set; }

        public IPaymentInfo PaymentInfo { get; set; }

        /// <summary>
        /// False when PaymentInfo is absent, so the property is readable before payment details are
        /// attached.
        /// </summary>
        public bool CreditCard
        {
            get
            {
                if (PaymentInfo == null)
                {
                    return false;
                }

                return PaymentInfo.IsCreditCard;
            }
        }

        /// <summary>
        /// The getter reports credit only when IsCredit is set and sale otherwise, so after
        /// assigning an unknown action such as void, which clears both flags, reading it back gives
        /// sale.
        /// </summary>
        string IProcessorTransaction.Action
        {
            get
            {
                if (IsCredit)
                {
                    return "credit";
                }

                return "sale";
            }
            set
            {
                // Assigning sale or credit sets exactly one flag; IsSale and IsCredit can also be
                // set directly, and then both true still reads as credit.
                switch (value)
                {
                    case "sale":
                        IsSale = true;
                        IsCredit = false;
                        break;
                    case "credit":
                        IsSale = false;
                        IsCredit = true;
                        break;
                    default:
                        IsSale = false;
                        IsCredit = false;
                        break;
                }
            }
        }

        DateTime IProcessorTransaction.TransactionDate
        {
            get { return Entered; }
            set { throw new NotImplementedException(); }
        }

        decimal IProcessorTransaction.AuthorizationAmount
        {
            // Reads and writes go straight to Amount, which ITransPostingInfo also reports as
            // InvoiceAmount.
            get { return Amount; }
            set { Amount = value; }
        }


        /// <summary>
        /// Empty string, not null, when no PaymentInfo is attached;
        /// ITransPostingInfo.PaymentMethodCode returns this same value.
        /// </summary>
        public string PaymentMethod
        {
            get
            {
                if (PaymentInfo == null)
                {
                    return String.Empty;
                }

                return PaymentInfo.PaymentMethod;
            }
        }

        public TransactionGroup TransactionGroup
        {
            get
            {
                // VISA, MAST, AMER, DISC, DINE and JBC map to CreditCards and any other card type
                // to Unknown; bank details map to ACH, and a null or other PaymentInfo fails both
                // type tests and gives Unknown.
                if (this.PaymentInfo is CreditCardInfo ccInfo)
                {
                    switch (ccInfo.CardType)
                    {
                        case "VISA":
                        case "MAST":
                            return TransactionGroup.CreditCards;
                        case "AMER":
                            return TransactionGroup.CreditCards;
                        case "DISC":
                            return TransactionGroup.CreditCards;
                        case "DINE":
                            return TransactionGroup.CreditCards;
                        case "JBC":
                            return TransactionGroup.CreditCards;
                        default:
                            return TransactionGroup.Unknown;
                    }
                }

                if (this.PaymentInfo is BankPaymentInfo)
                {
                    return TransactionGroup.ACH;
                }

                return TransactionGroup.Unknown;
            }
        }


        public string CheckNumber { get; set; }

        string IProcessorTransaction.ReferenceId
        {
            get { return Id.ToString(); }
            // Text that int.TryParse rejects, such as A42 or null, leaves Id unchanged; 42 sets Id
            // to 42.
            set
            {
                int iValue = 0;
                if (int.TryParse(value, out iValue))
                {
                    Id = iValue;
                }
            }
        }

        [DisplayName("Customer #")]
        public string CustomerNumber { get; set; }

        /// <summary>
        /// The card, street and zip members forward to PaymentInfo without a null check, so it must
        /// be assigned before any of them is read or written.
        /// </summary>
        string ITransactionInfo.CardName
        {
            get { return PaymentInfo.AccountName; }
            set { PaymentInfo.AccountName = value; }
        }

        string ITransactionInfo.CardType
        {
            get { return PaymentInfo.CardType; }
            set { PaymentInfo.CardType = value; }
        }

        string ITransPostingInfo.CardType
        {
            get { return PaymentInfo.CardType; }
        }

        string ITransactionInfo.CardNumber
        {
            // The getter passes the current day code to GetAccountNumber, while the setter hands
            // the raw number to PaymentInfo.Encrypt instead of storing it here.
            get { return PaymentInfo.GetAccountNumber(GetQualelixDayCode()); }
            set { PaymentInfo.Encrypt(value); }
        }

        string ITransactionInfo.CardSecurityCode
        {
            get { return PaymentInfo.SecurityCode; }
            set { PaymentInfo.SecurityCode = value; }
        }

        string ITransactionInfo.CardExpirationMonth
        {
            get { return PaymentInfo.ExpirationMonth; }
            set { PaymentInfo.ExpirationMonth = value; }
        }

        string ITransactionInfo.CardExpirationYear
        {
            get { return PaymentInfo.ExpirationYear; }
            set { PaymentInfo.ExpirationYear = value; }
        }

        decimal? ITransactionInfo.SalesTaxAmount
        {
            // TaxAmount is nullable, so a missing tax stays distinct from zero on this interface
            // too.
            get { return TaxAmount; }
            set { TaxAmount = value; }
        }

        string ITransactionInfo.FirstName
        {
            // Name fields go to BillingAddrInfo, which exists from construction, while street and
            // zip go to PaymentInfo.
            get { return BillingAddrInfo.FirstName; }
            set { BillingAddrInfo.FirstName = value; }
        }

        string ITransactionInfo.LastName
        {
            get { return BillingAddrInfo.LastName; }
            set { BillingAddrInfo.LastName = value; }
        }

        string ITransactionInfo.BillingStreetAddress
        {
            get { return PaymentInfo.Address; }
            set { PaymentInfo.Address = value; }
        }

        string ITransactionInfo.BillingZipCode
        {
            get { return PaymentInfo.PostalCode; }
            set { PaymentInfo.PostalCode = value; }
        }


        int ITransactionInfo.AchId
        {
            // Same Id as ReferenceId and ITransPostingInfo.AchId, so writing here changes what all
            // of them return.
            get { return Id; }
            set { Id = value; }
        }

        int ITransPostingInfo.AchId
        {
            get { return Id; }
        }

        string ITransactionInfo.SwipeData
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        bool ITransactionInfo.ShouldVerifyAddress
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        bool ITransactionInfo.ShouldCreditCustomer
        {
            // Shares IsCredit with Action, so setting this true makes Action read credit.
            get { return IsCredit; }
            set { IsCredit = value; }
        }

        bool ITransactionInfo.IsAccountNumberEncrypted
        {
            get { return PaymentInfo.IsAccountNumberEncrypted; }
            set { throw new NotImplementedException(); }
        }

        private string GetQualelixDayCode()
        {
            // DateTime.Today has no time part, so TotalDays is a whole number of days since a
            // fixed reference date; it is squared, formatted as text and its first four characters
            // dropped, so a count of 20000 squares to 400000000 and gives 00000.
            return Math.Pow(DateTime.Today.Subtract(new DateTime(1963, 12, 03)).TotalDays, 2)
                .ToString()
                .Substring(4);
        }


        /// <summary>
        /// Processor result fields start empty rather than null.
        /// </summary>
        public string AuthorizationCode { get; set; } = String.Empty;
        public string TraceNumber { get; set; } = String.Empty;
        public string AvsResponse { get; set; } = String.Empty;

        [DisplayName("Submitted On")]
        public DateTime SubmittedDate { get; set; }
        public bool Voided { get; set; }

        [DisplayName("Void Reason")]
        public string VoidReason { get; set; }

        decimal ITransPostingInfo.InvoiceAmount
        {
            get { return Amount; }
        }

        string ITransPostingInfo.TypeUAIM
        {
            // Posting sees the detail type as the text ToDetailChar produces, not the enum.
            get { return this.TypeUIAM.ToDetailChar(); }
        }

        string ITransPostingInfo.PaymentMethodCode
        {
            get { return PaymentMethod; }
        }

        /// <summary>
        /// Defaults to L and is captioned Batch/Live.
        /// </summary>
        [DisplayName("Batch/Live")]
        public string BatchOrLive { get; set; } = "L";

        public string BranchCode { get; set; }

        public string MiscellaneousAccount { get; set; } = String.Empty;

        /// <summary>
        /// Posting reads Category as its category code and MiscellaneousAccount as its account
        /// code.
        /// </summary>
        string ITransPostingInfo.CategoryCode
        {
            get { return Category; }
        }

        string ITransPostingInfo.AccountCode
        {
            get { return MiscellaneousAccount; }
        }

        public string BatchCode { get; set; } = String.Empty;

        public string Category { get; set; } = String.Empty;

        /// <summary>
        /// Defaults to 1 rather than 0, as does ReversedAchId.
        /// </summary>
        public int DepositCheckId { get; set; } = 1;
        
        /// <summary>
        /// Captured from DateTime.Today when the object is constructed, not when the transaction is
        /// submitted.
        /// </summary>
        public DateTime HoldDate { get; set; } = DateTime.Today;

        public TransactionResponse Response { get; set; }

        public TransactionResponse SecondResponse { get; set; }

        public int ReversedAchId { get; set; } = 1;

        public bool Inactive { get; set; }

        /// <summary>
        /// Created with each Transaction so FirstName, LastName and BillingCountry can forward
        /// without a null check unless this is set to null.
        /// </summary>
        public IBillingAddress BillingAddrInfo { get; set; } = new BillingAddress();

        string ITransactionInfo.BillingCountry
        {
            get { return BillingAddrInfo.Country; }
            set { BillingAddrInfo.Country = value; }
        }

        public bool IsCommercial { get; set; }

        public bool IsRecurring { get; set; }

        public string AuditUser { get; set; } = String.Empty;

        public string UserCode { get; set; }

        public string MerchantId { get; set; }

        public bool IsSale { get; set; }
        public bool IsCredit { get; set; }

        public string TransactionReference { get; set; }

        /// <summary>
        /// Status, message and settlement date are settable only from within this assembly.
        /// </summary>
        internal string TransStatus { get; set; }

        internal string TransMessage { get; set; }

        internal DateTime? SettledDate { get; set; }
        /// <summary>
        /// ReadyToPost, Posted and Submitted are independent flags; nothing in this class ties them
        /// to each other or to SubmittedDate.
        /// </summary>
        public bool ReadyToPost { get; set; }
        public bool Posted { get; set; }
        public bool Submitted { get; set; }

        public decimal? TaxAmount { get; set; }

        public string JobNumber { get; set; } = "";
    }






    /// <summary>
    /// Date, type and code of one processor reply, stored in Response or SecondResponse.
    /// </summary>
    public class TransactionResponse
    {
        public DateTime Date { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
    }
}

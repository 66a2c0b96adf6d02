/*
 * AchTransaction holds one payment row, either bank (ACH) or credit card, loaded from a data
 * reader by ReadTransactions and shown in grids through its DisplayName attributes. Several flags
 * are kept as "Y"/"N" strings, and the explicit interface members turn them into booleans or
 * processor values. IsSale and IsCredit together decide the processor Action, and IsCreditCard
 * decides which payment info object is built. Amounts are negated for credits while loading, so
 * every interface member reading InvoiceAmount sees the signed value. Several
 * IProcessorTransaction members throw NotSupportedException in both directions, so callers must
 * not touch them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;

using ComBase.Data;

using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Models.Processors
{

    /// <summary>
    /// Most interface members are implemented explicitly, so they can only be reached through an
    /// interface reference and never show up as grid columns.
    /// </summary>
    public class AchTransaction : IAchTransaction, ITransPostingInfo, IProcessorTransaction, IAchTransactionBank, IAchTransactionCreditCard
    {
        /// <summary>
        /// ReadTransactions never sets this, so each loaded row starts unselected until the caller
        /// marks it.
        /// </summary>
        public bool Selected { get; set; }

        public int AchId { get; set; }

        [DisplayName("Branch")]
        public string BranchName { get; set; }

        [DisplayName("Branch Code")]
        public string BranchCode { get; set; }

        [DisplayName("Customer #")]
        public string CustomerNumber { get; set; }

        [DisplayName("Name")]
        public string CustomerName { get; set; }

        [DisplayName("Invoice #")]
        public string InvoiceNumber { get; set; }

        [DisplayName("Batch/Live")]
        public string BatchOrLive { get; set; }

        /// <summary>
        /// TypeName turns this single-letter code into a label.
        /// </summary>
        [DisplayName("Type Code")]
        public string TypeUAIM { get; set; }
        /// <summary>
        /// Set while loading only when the Commercial column is exactly "Y".
        /// </summary>
        public bool IsCommercial { get; set; }

        [DisplayName("Type")]
        public string TypeName
        {
            // Matching is case-sensitive: "I" gives "Invoice", but "i" or any unlisted letter
            // falls to the default and gives an empty name.
            get {
                if (TypeUAIM.IsNullOrEmpty()) {
                    // A null or empty code pauses an attached debugger here; without a debugger
                    // the getter just returns an empty string.
                    if (Debugger.IsAttached) { Debugger.Break(); }
                    return "";
                }
                else {
                    switch (TypeUAIM) {
                        case "U": return "Unapplied Cash";
                        case "A": return "Advance Deposit";
                        case "I": return "Invoice";
                        case "M": return "Miscellaneous";
                        default: return "";
                    }
                }
            }
        }


        /// <summary>
        /// Loading negates this for credit rows, and IProcessorTransaction.AuthorizationAmount
        /// reads and writes the same field.
        /// </summary>
        [DisplayName("Amount")]
        public decimal InvoiceAmount { get; set; }

        [DisplayName("Response Type")]
        public string ResponseType { get; set; }

        [DisplayName("Response Code")]
        public string ResponseCode { get; set; }

        public string AuthorizationCode { get; set; }

        [DisplayName("Status")]
        public string TransStatus { get; set; }

        [DisplayName("Message")]
        public string TransMessage { get; set; }

        /// <summary>
        /// Kept as "Y"/"N"; ITransPostingInfo.Posted reads true only for an exact "Y" and writes
        /// back "Y" or "N".
        /// </summary>
        [DisplayName("Posted")]
        public string Posted { get; set; } = "N";

        [DisplayName("Bank/CC")]
        public string CardType { get; set; }

		/// <summary>
		/// Loading fills this with "****" followed by the last four digits, and the bank payment
		/// info passes it on as EncryptedNumber.
		/// </summary>
		[DisplayName("Account")]
        public string AccountNumber { get; set; }

        /// <summary>
        /// The bank and card payment info objects both carry this value as their Token.
        /// </summary>
        public string AchToken { get; set; }

        public string MerchantId { get; set; }

        [DisplayName("Submitted On")]
		public DateTime? SubmittedDate { get; set; }

        /// <summary>
        /// Passed through unchanged as EncryptedNumber when card payment info is built.
        /// </summary>
        public string CardNumber { get; set; }
        public string NameOnCreditCard { get; set; }
        public string CreditCardExpirationMonth { get; set; }
        public string CreditCardExpirationYear { get; set; }

        public string Submitted { get; set; }
        public string Voided { get; set; }

        [DisplayName("Void Reason")]
        public string VoidReason { get; set; }

        [DisplayName("Trans Reference")]
        public string TransactionReference { get; set; }

        public string TraceNumber { get; set; }


        /// <summary>
        /// Labelled "Process Date" in grids, while it is read from the Hold_Date column.
        /// </summary>
        [DisplayName("Process Date")]
        public DateTime? HoldDate { get; set; }

        [DisplayName("Settled Date")]
        public DateTime? SettledDate { get; set; }

        public string ReadyToPost { get; set; }
        /// <summary>
        /// A "Y"/"N" string that drives the credit branch of Action, ITransPostingInfo.IsCredit and
        /// the sign flip made while loading.
        /// </summary>
        public string IsCredit { get; set; }
        public int PaymentMethodId { get; set; }
        public string PaymentMethodCode { get; set; }
        public string CategoryCode { get; set; }
        public string AccountCode { get; set; }

        [DisplayName("Job Number")]
        public string JobNumber { get; set; }

        [DisplayName("Inactive")]
        public string Inactive { get; set; }

        public decimal InvNetDue { get; set; }

        public string LastFourDigits { get; set; }

        public string BankAccountName { get; set; }
        public string CheckingOrSavings { get; set; }
        public string BankRoutingNumber { get; set; }
        public string Description { get; set; }

        public string MiscAccountCode { get; set; }
        public string BatchCode { get; set; }
        public string UserCode { get; set; }
        /// <summary>
        /// Chooses between CreditCardInfo and BankPaymentInfo in IProcessorTransaction.PaymentInfo.
        /// </summary>
        public bool IsCreditCard { get; set; }
        public string BankName { get; set; }
        public string BankAccount { get; set; }
        public string SecurityCode { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerPostalCode { get; set; }
        public string CheckNumber { get; set; }

        /// <summary>
        /// When true, Action reports "sale" whatever IsCredit holds.
        /// </summary>
        public bool IsSale { get; set; }

        public int AvsResponse { get; set; }
        public string SecondCode { get; set; }
        public string SecondType { get; set; }
        public DateTime? SecondDate { get; set; }

        public int ZDepositCheckId { get; set; }
        public bool IsRecurring { get; set; }

        public string ProcurementCode { get; set; }
        public string OrderNumber { get; set; }

        /// <summary>
        /// Nullable, yet ReadTransactions stores 0 when the column has no value, so loaded rows
        /// never hold null here.
        /// </summary>
        public decimal? TaxAmount { get; set; }

        public DateTime? EnteredDate { get; set; }

        /// <summary>
        /// Only an exact "Y" counts as a credit; "y", "N", empty or null all give false.
        /// </summary>
        bool ITransPostingInfo.IsCredit => IsCredit == "Y";

        bool ITransPostingInfo.Posted {
            get { return Posted == "Y"; }
            set { Posted = value ? "Y" : "N"; }
        }

        /// <summary>
        /// IsSale is checked first. For example, IsSale true with IsCredit "Y" still gives "sale".
        /// IsSale false with IsCredit "Y" gives "credit", and every other case gives "authorize".
        /// </summary>
        string IProcessorTransaction.Action
        {
			get {
                if (IsSale) {
                    return "sale";
                }
                else if (IsCredit == "Y") {
                    return "credit";
                }
                else {
                    return "authorize";
                }
            }

            // The setter always writes both fields so they cannot disagree. "sale" and "credit"
            // are matched case-sensitively, and anything else, including "authorize" or null,
            // clears both flags.
            set {
				switch (value) {
                    case "sale":
					    IsSale = true;
					    IsCredit = "N";
						break;
					case "credit":
						IsSale = false;
						IsCredit = "Y";
						break;
					default:
						IsSale = false;
						IsCredit = "N";
						break;
				}
            }
        }

        /// <summary>
        /// This type keeps no transaction date, so both reading and writing throw.
        /// </summary>
        DateTime IProcessorTransaction.TransactionDate
        {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Credits loaded by ReadTransactions come back negative here. For example, Amount 25.00
        /// with Is_Credit "Y" reads as -25.00.
        /// </summary>
        decimal IProcessorTransaction.AuthorizationAmount
        {
            get { return InvoiceAmount; }
            set { InvoiceAmount = value; }
        }

        string IProcessorTransaction.AuditUser
        {
            get { return UserCode; }
            set { UserCode = value; }
        }

        /// <summary>
        /// A fresh object is built on every read, so changes made to it are not written back to
        /// this transaction.
        /// </summary>
        IPaymentInfo IProcessorTransaction.PaymentInfo
        {
            get
            {
                if (IsCreditCard) {
                    return new CreditCardInfo() {
                        AccountName = NameOnCreditCard,
                        ExpirationMonth = CreditCardExpirationMonth,
                        ExpirationYear = CreditCardExpirationYear,
                        EncryptedNumber = CardNumber,
                        CardType = CardType,
                        LastFourDigits = LastFourDigits,
                        Token = AchToken
                    };
                }
                else {
                    // The routing number is trimmed of surrounding whitespace, and a null one
                    // stays null through the null-conditional call. The account number sent is the
                    // masked AccountNumber value.
                    return new BankPaymentInfo() {
                        SavingsOrChecking = CheckingOrSavings,
                        AccountName = BankAccountName,
                        RoutingNumber = BankRoutingNumber?.Trim(),
                        EncryptedNumber = AccountNumber,
                        Token = AchToken
                    };
                }
            }

            // Payment details can only be read through this interface; assigning them throws.
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// No billing address is kept here, so both reading and writing throw.
        /// </summary>
        IBillingAddress IProcessorTransaction.BillingAddrInfo
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// AchId is exposed as text. The setter changes AchId only when the text parses as an
        /// integer: "42" sets 42, while "abc" or null leaves the old value.
        /// </summary>
        string IProcessorTransaction.ReferenceId
        {
            get { return AchId.ToString(); }
            set { if (int.TryParse(value, out var n)) { AchId = n; } }
        }



        /// <summary>
        /// Reads forward until Read returns false, making one object per row. An empty result gives
        /// an empty list. The reader is neither closed nor disposed here, so the caller still owns
        /// it.
        /// </summary>
        public static IList<AchTransaction> ReadTransactions(IDataReader reader)
        {
            var result = new List<AchTransaction>();
            while (reader.Read()) {
                // The second argument of each Read call is the fallback the code supplies for that
                // column. Missing ids become 0, while Payment_Method_Id falls back to 1.
                // Credit_Card, Is_Sale, Commercial and Is_Recurring become true only on an exact
                // "Y". Codes, status, description and account type are upper-cased, and Posted is
                // read twice so that an empty value is replaced by "N".
                var trans = new AchTransaction() {
                    AchId = reader.ReadInt("ACH_Id") ?? 0,
                    BranchName = reader.ReadString("BranchName", ""),
                    BranchCode = reader.ReadString("Branch_Code", "N/A"),
                    CustomerNumber = reader.ReadString("Customer_Number", ""),
                    CustomerName = reader.ReadString("Customer_Name", ""),
                    InvoiceAmount = reader.ReadDecimal("Amount") ?? 0M,
                    TypeUAIM = reader.ReadString("Type_UAIM", ""),
                    InvoiceNumber = reader.ReadString("Invoice_Number", ""),
                    ResponseType = reader.ReadString("Response_Type", ""),
                    ResponseCode = reader.ReadString("Response_Code", ""),
                    Posted = reader.ReadString("Posted", "N").IsNullOrEmpty() ? "N" : reader.ReadString("Posted", "N"),
                    LastFourDigits = reader.ReadString("Last_Four_Digits", ""),
                    AccountNumber = "****" + reader.ReadString("Last_Four_Digits", ""),
                    AchToken = reader.ReadString("ACH_Direct_Token", ""),
                    PaymentMethodId = reader.ReadInt("Payment_Method_Id") ?? 1,
                    CardType = reader.ReadString("Card_Type", ""),
                    MerchantId = reader.ReadString("Merchant_Id", ""),
                    CreditCardExpirationMonth = reader.ReadString("Expiration_Month", ""),
                    CreditCardExpirationYear = reader.ReadString("Expiration_Year", "").ToFourDigitYear(),
                    NameOnCreditCard = reader.ReadString("Name_On_Card", ""),
                    CardNumber = reader.ReadString("Card_Number", ""),
                    Submitted = reader.ReadString("Submitted", "N"),
                    SubmittedDate = reader.ReadDate("Submit_Date"),
                    HoldDate = reader.ReadDate("Hold_Date"),
                    Voided = reader.ReadString("Voided", "N"),
                    VoidReason = reader.ReadString("Void_Reason", ""),
                    AuthorizationCode = reader.ReadString("Authorization_Code", "").ToUpper(),

                    TransStatus = reader.ReadString("Trans_Status", "").ToUpper(),
                    TransMessage = reader.ReadString("Trans_Message", ""),
                    TransactionReference = reader.ReadString("Trans_Reference", ""),
                    TraceNumber = reader.ReadString("Trace_Number", ""),
                    ReadyToPost = reader.ReadString("Ready_To_Post", ""),

                    IsCredit = reader.ReadString("Is_Credit", "N"),
                    SettledDate = reader.ReadDate("SettledDate"),
                    Inactive = reader.ReadString("Inactive", "Y").ToUpper(),
                    CategoryCode = reader.ReadString("Category_Code", ""),
                    AccountCode = reader.ReadString("Account_Code", ""),
                    InvNetDue = reader.ReadDecimal("Net_Due") ?? 0M,
                    CheckingOrSavings = reader.ReadString("Checking_Or_Savings", "").ToUpper(),
                    BankAccountName = reader.ReadString("Bank_Account_Name", ""),
                    BankRoutingNumber = reader.ReadString("Routing_Number", ""),
                    BatchOrLive = reader.ReadString("Batch_Or_Live", ""),

                    Description = reader.ReadString("TransDesc", "").ToUpper(),
                    MiscAccountCode = reader.ReadString("Account_Code", ""),
                    BatchCode = reader.ReadString("Batch_Code", ""),
                    UserCode = reader.ReadString("UserCode", ""),
                    IsCreditCard = reader.ReadString("Credit_Card", "") == "Y",
                    BankName = reader.ReadString("BankName", ""),
                    BankAccount = reader.ReadString("Bank_Account", ""),
                    SecurityCode = reader.ReadString("Security_Code", ""),
                    CustomerAddress = reader.ReadString("Customer_Address", ""),
                    CustomerPostalCode = reader.ReadString("Customer_PostalCode", ""),
                    CheckNumber = reader.ReadString("Check_Number", ""),

                    IsSale = reader.ReadString("Is_Sale", "") == "Y",

                    AvsResponse = reader.ReadInt("AVS_Response") ?? 0,
                    SecondCode = reader.ReadString("Second_Response_Code", ""),
                    SecondType = reader.ReadString("Second_Response_Type", ""),
                    SecondDate = reader.ReadDate("Second_Response_Date"),

                    ZDepositCheckId = reader.ReadInt("ZDeposit_Check_Id") ?? 0,

                    JobNumber = reader.ReadString("JobNumber", ""),

                    IsCommercial = reader.ReadString("Commercial", "") == "Y",
                    IsRecurring = reader.ReadString("Is_Recurring", "") == "Y",

                    ProcurementCode = reader.ReadString("Procurement_Code", ""),

                    TaxAmount = reader.ReadDecimal("Tax_Amount") ?? 0M,
                    EnteredDate = reader.ReadDate("Entered_Date")
                };


                //FIX FIELDS
                if (trans.InvoiceNumber == "0") {
                    // An invoice number of "0" is cleared so that rows without an invoice show a
                    // blank.
                    trans.InvoiceNumber = "";
                }

                // Credits are stored as negative amounts. For example, an Amount of 100.00 with
                // Is_Credit "Y" becomes -100.00. Only an exact "Y" triggers the flip.
                if (trans.IsCredit == "Y") {
                    trans.InvoiceAmount *= -1;
                }

                // Rows are added in the order the reader returns them.
                result.Add(trans);
            }

            return result;
        }

    }
}

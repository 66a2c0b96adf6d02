/*
 * Wraps the AR_ACH payment-transaction table and its related invoice link, lock and customer-log
 * tables in plain ADO.NET calls. Every method opens its own SqlConnection from the one stored
 * connection string and runs one stored procedure or inline SQL batch. Reads pair SQL_FIELD_LIST
 * with SQL_FROM_CLAUSE, and the protected Refresh(IDataRecord, Transaction) maps each row by
 * column ordinal, so the two must change together. Writes either persist a whole Transaction (Add,
 * Update) or touch a few status columns. Multi-step flows such as UpdateTransactionPreSubmission
 * and VoidTransaction chain several separate calls, and no call here opens a database transaction
 * around them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using PaymentProcessing.DataServices;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Properties;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.Data.Payments {
    /// <summary>
    /// The handler object for ACH and other transaction data
    /// </summary>
    public class TransactionHandler {

        /// <summary>
        /// The only state the handler holds. Each method uses it to build a fresh connection, so
        /// one instance can serve many calls and keeps no open connection between them.
        /// </summary>
        private readonly string _ConnectionString;

        /// <summary>
        /// Only null is rejected here. An empty or malformed connection string is accepted and only
        /// fails later, when a method builds or opens its connection.
        /// </summary>
        public TransactionHandler(string connectionString) {
            if (connectionString == null) {
                throw new ArgumentNullException("connectionString");
            }
            _ConnectionString = connectionString;
        }

        #region SQL Bits

        /// <summary>
        /// Ordinal-sensitive SELECT list: Refresh reads each column by position, so inserting,
        /// removing or reordering a column shifts every later index. ISNULL wrappers keep typed
        /// getters off DBNull for those columns, and Security_Code is always selected as ''.
        /// Is_recurring is 'Y' when no invoice linked through AR_ACH_Invoice has a non-null
        /// Type_JSCO other than 'C'. For example, two linked invoices typed 'C' and 'C' count 0 and
        /// give 'Y', and a single linked 'J' invoice counts 1 and gives 'N'. A transaction with no
        /// linked invoices also gives 'Y'.
        /// </summary>
        private const string SQL_FIELD_LIST = @"SELECT ach.ACH_Id, cu.Customer_Number, cu.Customer_Name, [Description] = ach.[Description], ach.Credit_Card, ach.Type_UAIM,
inv.Invoice_Number, inv.Invoice_Date, gl.Account_Code, GL_Description = gl.[Description], ach.Amount,
ach.Submitted, Submit_Date = ISNULL(ach.Submit_Date, {d'1899-12-30'}), ach.Batch_Code, ach.UserCode, ach.Ready_To_Post,
First_Response_Type = ach.Response_Type, First_Response_Code = ach.Response_Code, ach.Posted, ach.Deposit_Check_Id, ach.Hold_Date,
ct.Category_Code, Batch_Or_Live,Authorization_Code, Trace_Number = isnull(ach.Trace_Number, ''), Bank_Code = bk.Code,
ach.Bank_Account, ach.Bank_Account_Name, ach.Checking_Or_Savings, ach.Card_Type, ach.Card_Number,
ach.Expiration_Month, ach.Expiration_Year, ach.Name_On_Card, Security_Code = '', Payment_Method = pm.Payment_Method_Code,
ach.Customer_Address, Postal_Code = ach.Customer_PostalCode, bk.Routing_Number, ach.Voided, ach.Void_Reason,
ach.Last_Four_Digits, Check_Number = ISNULL(ach.Check_Number, ''), ach.Second_Response_Type, ach.Second_Response_Code,  ach.Second_Response_Date,
ach.AVS_Response, br.Branch_Code, ach.ACH_Direct_Token, Merchant_Id = ISNULL(ach.Merchant_Id, ''), ach.Is_Sale, ach.Is_Credit,
ach.Reversed_ACH_Id, Trans_Status = ISNULL(ach.Trans_Status, ''), Trans_Message = ISNULL(ach.Trans_Message, ''),
Trans_Reference = ISNULL(ach.Trans_Reference, ''), ach.Inactive, ach.ZDeposit_Check_Id, JobNumber = ISNULL(ach.JobNumber, ''), bill.Commercial,
Is_recurring = (CASE(select count(Type_JSCO) from AR_Invoice where Invoice_Id in                       (select invoice_Id from AR_ACH_Invoice where ACH_Id = ach.ACH_Id) and Type_JSCO<> 'C') WHEN 0 then 'Y' else 'N' end),
Procurement_Code = ISNULL(ach.Procurement_Code, ''), isnull(ach.Tax_Amount, 0) ";

        /// <summary>
        /// Every join is INNER, so an AR_ACH row is returned by none of the queries unless its
        /// customer, payment method, bank, invoice, GL account, category, branch and customer bill
        /// rows all exist. The trailing line break lets callers append WHERE directly.
        /// </summary>
        private const string SQL_FROM_CLAUSE = @"FROM dbo.AR_ACH ach
INNER JOIN dbo.AR_Customer cu ON cu.Customer_Id = ach.Customer_Id
INNER JOIN dbo.AR_Payment_Method pm ON pm.Payment_Method_Id = ach.Payment_Method_Id
INNER JOIN dbo.AR_Bank bk ON bk.Bank_Id = ach.Bank_Id
INNER JOIN dbo.AR_Invoice inv ON inv.Invoice_Id = ach.Invoice_Id
INNER JOIN dbo.GL_Account gl ON gl.Account_Id = ach.Misc_Account_Id
INNER JOIN dbo.AR_Category ct ON ct.Category_Id = ach.Category_Id
INNER JOIN dbo.AR_Branch br ON cu.Branch_Id = br.Branch_Id
INNER JOIN dbo.AR_Customer_Bill bill on bill.Customer_Bill_Id = inv.Customer_Bill_Id
";

        #endregion

        #region Private Methods

        /// <summary>
        /// Drains the reader into a new List, one Transaction per row, through the record overload
        /// of Refresh. An empty result gives an empty list, never null. Because the list is fully
        /// built before returning, callers can dispose the reader and connection right after this
        /// call.
        /// </summary>
        protected IList<Transaction> FetchList(IDataReader reader) {
            var list = new List<Transaction>();
            while (reader.Read()) {
                Transaction item = new Transaction();
                Refresh(reader, item);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Ordinals match SQL_FIELD_LIST. Columns 2, 7, 9, 38, 56 and 57 are selected but not read
        /// here. Column 4 (Credit_Card) decides whether PaymentInfo becomes a CreditCardInfo or a
        /// BankPaymentInfo, and only that type's columns are copied.
        /// </summary>
        protected void Refresh(IDataRecord record, Transaction item) {
            // Columns that are not wrapped in ISNULL in the SELECT list are read with typed
            // getters, so a NULL in such a column throws instead of giving a default value.
            item.Id = record.GetInt32(0);
            item.CustomerNumber = record.GetString(1);
            item.Description = record.GetString(3);
            // Read before the other fields because it selects which PaymentInfo subtype is built
            // further down.
            bool cc = record.GetYN(4);
            // Only the first character of Type_UAIM is kept and cast to DetailType. An empty
            // string in this column would throw IndexOutOfRangeException.
            item.TypeUIAM = (DetailType)record.GetString(5)[0];
            item.InvoiceNumber = record.GetInt32(6);
            item.MiscellaneousAccount = record.GetString(8);
            item.Amount = record.GetDecimal(10);
            item.Submitted = record.GetYN(11);
            // Never DBNull, because the query substitutes a fixed date for a NULL Submit_Date.
            item.SubmittedDate = record.GetDateTime(12);
            item.BatchCode = record.GetString(13);
            item.UserCode = record.GetString(14);
            item.ReadyToPost = record.GetYN(15);
            // The first response pair is always replaced by a new object with no Date set; only
            // the second response below carries a date from the row.
            item.Response = new TransactionResponse() {
                Type = record.GetString(16),
                Code = record.GetString(17)
            };
            item.Posted = record.GetYN(18);
            item.DepositCheckId = record.GetInt32(19);
            item.HoldDate = record.GetDateTime(20);
            item.Category = record.GetString(21);
            item.BatchOrLive = record.GetString(22);
            item.AuthorizationCode = record.GetString(23);
            item.TraceNumber = record.GetString(24);
            // Bank branch. It fills only bank columns 25–28 plus the shared payment method (35)
            // and token (48). Card columns in the row are ignored even if they hold values.
            if (!cc) {
                var info = new BankPaymentInfo();
                info.BankCode = record.GetString(25);
                info.EncryptedNumber = record.GetString(26);
                info.AccountName = record.GetString(27);
                info.SavingsOrChecking = record.GetString(28);
                info.PaymentMethod = record.GetString(35);
                info.Token = record.GetString(48);
                item.PaymentInfo = info;
            } else {
                // Card branch. It fills card columns 29–37, 41 and 61 plus the same shared columns
                // 35 and 48. Bank columns are ignored.
                var info = new CreditCardInfo();
                info.CardType = record.GetString(29);
                info.EncryptedNumber = record.GetString(30);
                info.ExpirationMonth = record.GetString(31);
                info.ExpirationYear = record.GetString(32);
                info.AccountName = record.GetString(33);
                // Always an empty string, because the query selects Security_Code as a literal ''.
                info.SecurityCode = record.GetString(34);
                info.PaymentMethod = record.GetString(35);
                info.Address = record.GetString(36);
                info.PostalCode = record.GetString(37);
                info.LastFourDigits = record.GetString(41);
                info.Token = record.GetString(48);
                // Procurement code is mapped only for cards, which matches Add and Update sending
                // it only from CreditCardInfo.
                info.ProcurementCode = record.GetString(61);
                item.PaymentInfo = info;
            }
            // These fields are set after the branch for both payment kinds.
            item.Voided = record.GetYN(39);
            item.VoidReason = record.GetString(40);
            item.CheckNumber = record.GetString(42);
            // Unlike the first response, the second response also carries a date, read from column
            // 45.
            item.SecondResponse = new TransactionResponse() {
                Type = record.GetString(43),
                Code = record.GetString(44),
                Date = record.GetDateTime(45)
            };
            // AVS_Response is read as an integer and stored as text, so a value of 5 becomes "5".
            item.AvsResponse = record.GetInt32(46).ToString();
            item.BranchCode = record.GetString(47);
            item.MerchantId = record.GetString(49);
            item.IsSale = record.GetYN(50);
            item.IsCredit = record.GetYN(51);
            item.ReversedAchId = record.GetInt32(52);
            item.TransStatus = record.GetString(53);
            item.TransMessage = record.GetString(54);
            item.TransactionReference = record.GetString(55);
            item.JobNumber = record.GetString(58);
            item.IsCommercial = record.GetYN(59);
            // Takes the 'Y'/'N' computed by the Is_recurring CASE expression, not a stored column.
            item.IsRecurring = record.GetYN(60);
            // Tax amount comes back as 0 when the column is NULL, because the query uses
            // isnull(ach.Tax_Amount, 0).
            item.TaxAmount = record.GetDecimal(62);
        }

        #endregion

        /// <summary>
        /// Set the Transaction in a submittd status
        /// </summary>
        /// <param name="trans">The transaction being set as submitted</param>
        /// <param name="submitDate">The date of the transaction</param>
        /// <param name="batchCode">The batch code of the transaction</param>
        /// <param name="user">the user</param>
        public void Submit(PaymentProcessing.Models.Payments.Transaction trans, DateTime submitDate, string batchCode, string user) {
            // The in-memory transaction is changed before the database call. If the procedure
            // throws, the object already shows the new date, batch and user even though the row
            // does not.
            trans.SubmittedDate = submitDate;
            trans.BatchCode = batchCode;
            trans.UserCode = user;
            // Persists through the id overload, using the values just copied onto the object.
            this.Submit(trans.Id, trans.SubmittedDate, trans.BatchCode, trans.UserCode);
        }

        /// <summary>
        /// Sets an ACH transaction in a submitted status
        /// </summary>
        /// <param name="achId">The ACH id</param>
        /// <param name="submitDate">The date of submission</param>
        /// <param name="batchCode">The batch code</param>
        /// <param name="user">The user</param>
        public void Submit(int achId, DateTime submitDate, string batchCode, string user) {
            // Runs dbo.ACH_Submit for one ACH id. Only the id, date, batch code and user are sent;
            // the Submitted flag itself is left to the procedure.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Submit", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // A CommandTimeout of 0 makes SqlClient wait with no time limit. Most commands
                    // in this class do the same; AcquireLock is the exception.
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@submit_date", submitDate);
                    cmd.Parameters.AddWithValue("@batch_code", batchCode);
                    cmd.Parameters.AddWithValue("@user_code", user);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Posts an ACH transaction
        /// </summary>
        public void Post(int achId, int depositCheckId) {
            // Runs dbo.ACH_Post with the ACH id and the deposit check to attach. Nothing in memory
            // is updated, so a loaded Transaction keeps its old Posted and DepositCheckId until it
            // is refreshed.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Post", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Updates an ACH transaction response
        /// </summary>
        public void Response(PaymentProcessing.Models.Payments.Transaction trans, char responseType, string responseCode, bool readyToPost, string authCode, string traceNumber, string cardType = null, string lastFour = null, string expMonth = null, string expYear = null) {
            // Makes sure a first response object exists, so the slot choice below never
            // dereferences null.
            if (trans.Response == null) {
                trans.Response = new TransactionResponse();
            }
            TransactionResponse response;
            // The first response slot is filled while its Code is null or empty. After that, every
            // later call overwrites the second slot. For example, a first call with code "A" fills
            // Response; a second call with "B" fills SecondResponse; a third with "C" replaces "B"
            // in SecondResponse.
            if (string.IsNullOrEmpty(trans.Response.Code)) {
                response = trans.Response;
            } else {
                if (trans.SecondResponse == null) {
                    trans.SecondResponse = new TransactionResponse();
                }
                response = trans.SecondResponse;
            }
            response.Code = responseCode;
            response.Type = responseType.ToString();
            // The date is set only on the in-memory object, as today's date at midnight. The
            // database call below sends no date.
            response.Date = DateTime.Today;
            trans.ReadyToPost = readyToPost;
            trans.AuthorizationCode = authCode;
            trans.TraceNumber = traceNumber;
            // The optional card fields are turned from null into empty strings, then sent through
            // the ten-argument overload, so this path always supplies every card parameter.
            this.Response(trans.Id, responseType, responseCode, readyToPost, authCode, traceNumber, cardType ?? string.Empty, lastFour ?? string.Empty, expMonth ?? string.Empty, expYear ?? string.Empty);
        }

        /// <summary>
        /// Updates an ACH transaction response
        /// </summary>
        public void Response(int achId, char responseType, string responseCode, bool readyToPost, string authCode, string traceNumber) {
            // Shorter form of dbo.ACH_Response that sends only the six core fields and no card
            // type, last four or expiry parameters.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Response", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@response_type", responseType.ToString());
                    cmd.Parameters.AddWithValue("@response_code", responseCode);
                    // ToYN turns the flag into the Y/N text used by the table's flag columns.
                    cmd.Parameters.AddWithValue("@readytopost", readyToPost.ToYN());
                    cmd.Parameters.AddWithValue("@authcode", authCode);
                    cmd.Parameters.AddWithValue("@trace_number", traceNumber);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Updates an ACH transaction response
        /// </summary>
        public void Response(int achId, char responseType, string responseCode, bool readyToPost, string authCode, string traceNumber, string cardType, string lastFour, string expMonth, string expYear) {
            // Full form of dbo.ACH_Response, which also sends card type, last four and expiry.
            // Null arguments are passed through as given, so callers that want empty values must
            // supply them, as the Transaction overload does.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Response", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@response_type", responseType.ToString());
                    cmd.Parameters.AddWithValue("@response_code", responseCode);
                    cmd.Parameters.AddWithValue("@readytopost", readyToPost.ToYN());
                    cmd.Parameters.AddWithValue("@authcode", authCode);
                    cmd.Parameters.AddWithValue("@trace_number", traceNumber);
                    cmd.Parameters.AddWithValue("@card_type", cardType);
                    cmd.Parameters.AddWithValue("@last_four", lastFour);
                    cmd.Parameters.AddWithValue("@exp_month", expMonth);
                    cmd.Parameters.AddWithValue("@exp_year", expYear);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Fetches an ACH transaction
        /// </summary>
        /// <param name="id">The id of the ACH transaction</param>
        /// <returns>The ACH transaction</returns>
        public Transaction Fetch(int id) {
            // Builds a Transaction holding only the id and loads it. When the id is 0 or negative,
            // or no row matches, the caller gets that nearly empty object back rather than null.
            Transaction item = new Transaction() {
                Id = id
            };
            this.Refresh(item);
            return item;
        }

        /// <summary>
        /// Fetches an ACH transaction
        /// </summary>
        /// <param name="traceNumber">The trace number of the ACH transaction</param>
        /// <returns>The ACH transaction</returns>
        public Transaction Fetch(string traceNumber) {
            // A null, empty or whitespace trace number skips the query entirely and returns a
            // blank Transaction, the same result as a trace number with no matching row.
            Transaction item = new Transaction();
            if (!string.IsNullOrWhiteSpace(traceNumber)) {
                using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                    using (SqlCommand cmd = new SqlCommand($@"{SQL_FIELD_LIST}
{SQL_FROM_CLAUSE}WHERE ach.Trace_Number = @Trace_Number", cn)) {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = 0;
                        cmd.Parameters.AddWithValue("@Trace_Number", traceNumber);
                        cn.Open();
                        // SingleRow plus a single Read means only the first matching row is mapped
                        // when several rows share a trace number; the query has no ORDER BY to
                        // decide which one that is.
                        using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow)) {
                            if (reader.Read()) {
                                this.Refresh(reader, item);
                            }
                        }
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Adds an ACH transaction
        /// </summary>
        /// <param name="item">The transaction being added</param>
        /// <returns>The id of the added ACH transaction</returns>
        public int Add(Transaction item) {
            // Inserts through dbo.ACH_Add and writes the new identity back onto item.Id as well as
            // returning it. Void, AVS and second-response fields are not sent on insert.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Add", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@customer_number", item.CustomerNumber);
                    cmd.Parameters.AddWithValue("@description", item.Description ?? string.Empty);
                    cmd.Parameters.AddWithValue("@credit_card", item.CreditCard.ToYN());
                    cmd.Parameters.AddWithValue("@type_uaim", ((char)item.TypeUIAM).ToString());
                    cmd.Parameters.AddWithValue("@misc_account_code", item.MiscellaneousAccount ?? string.Empty);
                    cmd.Parameters.AddWithValue("@amount", item.Amount);
                    cmd.Parameters.AddWithValue("@submitted", item.Submitted.ToYN());
                    cmd.Parameters.AddWithValue("@submit_Date", item.SubmittedDate.MinDate());
                    cmd.Parameters.AddWithValue("@batch_code", item.BatchCode ?? string.Empty);
                    // Rows saved without a user code are attributed to "QualelixEFT".
                    cmd.Parameters.AddWithValue("@usercode", item.UserCode ?? "QualelixEFT");
                    cmd.Parameters.AddWithValue("@ready_to_post", item.ReadyToPost.ToYN());
                    cmd.Parameters.AddWithValue("@response_type", item.Response?.Type ?? string.Empty);
                    cmd.Parameters.AddWithValue("@response_code", item.Response?.Code ?? string.Empty);
                    cmd.Parameters.AddWithValue("@posted", item.Posted.ToYN());
                    cmd.Parameters.AddWithValue("@hold_date", item.HoldDate.MinDate());
                    cmd.Parameters.AddWithValue("@category_code", item.Category ?? string.Empty);
                    // These three values have no empty-string fallback. SqlClient treats a
                    // parameter whose Value is null as not supplied, so a null here reaches the
                    // procedure as a missing argument.
                    cmd.Parameters.AddWithValue("@batch_or_live", item.BatchOrLive);
                    cmd.Parameters.AddWithValue("@authorization_code", item.AuthorizationCode);
                    cmd.Parameters.AddWithValue("@trace_number", item.TraceNumber);
                    // Stays null for bank payments and becomes an empty string when the
                    // procurement code parameter is added.
                    string procurementCode = null;
                    if (item.CreditCard) {
                        // When CreditCard is true, PaymentInfo must be a CreditCardInfo. Otherwise
                        // the as-cast gives null and the first member access throws
                        // NullReferenceException before anything is written.
                        var info = item.PaymentInfo as CreditCardInfo;
                        // Card rows are saved with a literal bank name of "N/A" and empty bank
                        // account fields.
                        cmd.Parameters.AddWithValue("@bankname", "N/A");
                        cmd.Parameters.AddWithValue("@bank_account", string.Empty);
                        cmd.Parameters.AddWithValue("@bank_account_name", string.Empty);
                        cmd.Parameters.AddWithValue("@checking_or_savings", string.Empty);
                        cmd.Parameters.AddWithValue("@card_type", info.CardType);
                        cmd.Parameters.AddWithValue("@card_number", info.EncryptedNumber ?? string.Empty);
                        cmd.Parameters.AddWithValue("@expiration_month", info.ExpirationMonth);
                        cmd.Parameters.AddWithValue("@expiration_year", info.ExpirationYear);
                        cmd.Parameters.AddWithValue("@name_on_Card", info.AccountName);
                        // The card's security code is never stored.
                        cmd.Parameters.AddWithValue("@security_code", string.Empty);
                        cmd.Parameters.AddWithValue("@payment_method", info.PaymentMethod ?? string.Empty);
                        cmd.Parameters.AddWithValue("@customer_address", info.Address ?? string.Empty);
                        cmd.Parameters.AddWithValue("@customer_postal", info.PostalCode ?? string.Empty);
                        cmd.Parameters.AddWithValue("@last_four", info.LastFourDigits);
                        cmd.Parameters.AddWithValue("@check_number", string.Empty);
                        // The card token is sent as is, while the bank branch below falls back to
                        // an empty string.
                        cmd.Parameters.AddWithValue("@ach_direct_token", info.Token);
                        procurementCode = info.ProcurementCode;
                    } else {
                        // The same precondition as the card branch applies: PaymentInfo must be a
                        // BankPaymentInfo here.
                        var info = item.PaymentInfo as BankPaymentInfo;
                        cmd.Parameters.AddWithValue("@bankname", info.BankCode);
                        cmd.Parameters.AddWithValue("@bank_account", info.EncryptedNumber ?? string.Empty);
                        cmd.Parameters.AddWithValue("@bank_account_name", info.AccountName);
                        cmd.Parameters.AddWithValue("@checking_or_savings", info.SavingsOrChecking);
                        cmd.Parameters.AddWithValue("@card_type", string.Empty);
                        cmd.Parameters.AddWithValue("@card_number", string.Empty);
                        cmd.Parameters.AddWithValue("@expiration_month", string.Empty);
                        cmd.Parameters.AddWithValue("@expiration_year", string.Empty);
                        cmd.Parameters.AddWithValue("@name_on_Card", string.Empty);
                        cmd.Parameters.AddWithValue("@security_code", string.Empty);
                        cmd.Parameters.AddWithValue("@payment_method", info.PaymentMethod);
                        cmd.Parameters.AddWithValue("@customer_address", string.Empty);
                        cmd.Parameters.AddWithValue("@customer_postal", string.Empty);
                        cmd.Parameters.AddWithValue("@last_four", string.Empty);
                        // A check number is saved only for bank payments; card rows always get an
                        // empty one.
                        cmd.Parameters.AddWithValue("@check_number", item.CheckNumber ?? string.Empty);
                        cmd.Parameters.AddWithValue("@ach_direct_token", info.Token ?? string.Empty);
                    }
                    cmd.Parameters.AddWithValue("@merchant_id", item.MerchantId);
                    cmd.Parameters.AddWithValue("@is_Sale", item.IsSale.ToYN());
                    cmd.Parameters.AddWithValue("@is_credit", item.IsCredit.ToYN());
                    cmd.Parameters.AddWithValue("@procurement_code", procurementCode ?? string.Empty);
                    cmd.Parameters.AddWithValue("@job_number", item.JobNumber ?? string.Empty);
                    // Output parameter the procedure fills with the new ACH_Id.
                    cmd.Parameters.Add("@ach_id", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                    cn.Open();
                    cmd.ExecuteNonQuery();
                    // The direct int cast throws InvalidCastException if the procedure leaves the
                    // output as DBNull. In that case item.Id is not changed.
                    item.Id = (int)cmd.Parameters["@ach_id"].Value;
                }
            }
            return item.Id;
        }

        /// <summary>
        /// Updates an ACH transaction
        /// </summary>
        /// <param name="item">The transaction being updated</param>
        public void Update(Transaction item) {
            // Sends the whole row to dbo.ACH_Upd, keyed on item.Id. Compared with Add, it also
            // sends void, AVS and second-response fields, but not is_sale, is_credit or the card
            // check number. Several fields here have no empty-string fallback where Add has one.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Upd", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", item.Id);
                    cmd.Parameters.AddWithValue("@customer_number", item.CustomerNumber);
                    cmd.Parameters.AddWithValue("@description", item.Description ?? string.Empty);
                    cmd.Parameters.AddWithValue("@credit_card", item.CreditCard.ToYN());
                    cmd.Parameters.AddWithValue("@type_uaim", ((char)item.TypeUIAM).ToString());
                    // No fallback here, unlike Add, so a null miscellaneous account or category is
                    // sent as a missing argument.
                    cmd.Parameters.AddWithValue("@misc_account_code", item.MiscellaneousAccount);
                    cmd.Parameters.AddWithValue("@amount", item.Amount);
                    cmd.Parameters.AddWithValue("@submitted", item.Submitted.ToYN());
                    cmd.Parameters.AddWithValue("@submit_Date", item.SubmittedDate.MinDate());
                    cmd.Parameters.AddWithValue("@batch_code", item.BatchCode ?? string.Empty);
                    cmd.Parameters.AddWithValue("@usercode", item.UserCode ?? "QualelixEFT");
                    cmd.Parameters.AddWithValue("@ready_to_post", item.ReadyToPost.ToYN());
                    cmd.Parameters.AddWithValue("@response_type", item.Response?.Type ?? string.Empty);
                    cmd.Parameters.AddWithValue("@response_code", item.Response?.Code ?? string.Empty);
                    cmd.Parameters.AddWithValue("@posted", item.Posted.ToYN());
                    cmd.Parameters.AddWithValue("@hold_date", item.HoldDate.MinDate());
                    cmd.Parameters.AddWithValue("@category_code", item.Category);
                    cmd.Parameters.AddWithValue("@batch_or_live", item.BatchOrLive);
                    cmd.Parameters.AddWithValue("@authorization_code", item.AuthorizationCode);
                    cmd.Parameters.AddWithValue("@trace_number", item.TraceNumber);
                    string procurementCode = null;
                    if (item.CreditCard) {
                        // As in Add, CreditCard true requires a CreditCardInfo, and a mismatch
                        // throws on the next line.
                        var info = item.PaymentInfo as CreditCardInfo;
                        cmd.Parameters.AddWithValue("@bankname", "N/A");
                        cmd.Parameters.AddWithValue("@bank_account", string.Empty);
                        cmd.Parameters.AddWithValue("@bank_account_name", string.Empty);
                        cmd.Parameters.AddWithValue("@checking_or_savings", string.Empty);
                        cmd.Parameters.AddWithValue("@card_type", info.CardType);
                        cmd.Parameters.AddWithValue("@card_number", info.EncryptedNumber);
                        cmd.Parameters.AddWithValue("@expiration_month", info.ExpirationMonth);
                        cmd.Parameters.AddWithValue("@expiration_year", info.ExpirationYear);
                        cmd.Parameters.AddWithValue("@name_on_Card", info.AccountName);
                        cmd.Parameters.AddWithValue("@security_code", string.Empty);
                        cmd.Parameters.AddWithValue("@payment_method", info.PaymentMethod);
                        cmd.Parameters.AddWithValue("@customer_address", info.Address);
                        cmd.Parameters.AddWithValue("@customer_postal", info.PostalCode);
                        // Void state is saved with the payment details in both branches. The card
                        // branch sends VoidReason as is, while the bank branch sends an empty
                        // string for null.
                        cmd.Parameters.AddWithValue("@voided", item.Voided.ToYN());
                        cmd.Parameters.AddWithValue("@void_message", item.VoidReason);
                        cmd.Parameters.AddWithValue("@last_four", info.LastFourDigits);
                        cmd.Parameters.AddWithValue("@check_number", string.Empty);
                        procurementCode = info.ProcurementCode;
                    } else {
                        var info = item.PaymentInfo as BankPaymentInfo;
                        cmd.Parameters.AddWithValue("@bankname", info.BankCode);
                        cmd.Parameters.AddWithValue("@bank_account", info.EncryptedNumber);
                        cmd.Parameters.AddWithValue("@bank_account_name", info.AccountName);
                        cmd.Parameters.AddWithValue("@checking_or_savings", info.SavingsOrChecking);
                        cmd.Parameters.AddWithValue("@card_type", string.Empty);
                        cmd.Parameters.AddWithValue("@card_number", string.Empty);
                        cmd.Parameters.AddWithValue("@expiration_month", string.Empty);
                        cmd.Parameters.AddWithValue("@expiration_year", string.Empty);
                        cmd.Parameters.AddWithValue("@name_on_Card", string.Empty);
                        cmd.Parameters.AddWithValue("@security_code", string.Empty);
                        cmd.Parameters.AddWithValue("@payment_method", info.PaymentMethod);
                        cmd.Parameters.AddWithValue("@customer_address", string.Empty);
                        cmd.Parameters.AddWithValue("@customer_postal", string.Empty);
                        cmd.Parameters.AddWithValue("@voided", item.Voided.ToYN());
                        cmd.Parameters.AddWithValue("@void_message", item.VoidReason ?? string.Empty);
                        cmd.Parameters.AddWithValue("@last_four", info.LastFourDigits);
                        cmd.Parameters.AddWithValue("@check_number", item.CheckNumber);
                    }
                    // When SecondResponse is null, its code and type go out as empty strings and
                    // its date as BaseExtensions.OAZeroDate.
                    cmd.Parameters.AddWithValue("@avs_response", item.AvsResponse);
                    cmd.Parameters.AddWithValue("@second_response_code", item.SecondResponse?.Code ?? string.Empty);
                    cmd.Parameters.AddWithValue("@second_response_type", item.SecondResponse?.Type ?? string.Empty);
                    cmd.Parameters.AddWithValue("@second_response_date", item.SecondResponse?.Date ?? BaseExtensions.OAZeroDate);
                    // Read after the branch through the base PaymentInfo type, so it applies to
                    // both payment kinds and needs PaymentInfo to be non-null.
                    cmd.Parameters.AddWithValue("@ach_direct_token", item.PaymentInfo.Token);
                    cmd.Parameters.AddWithValue("@merchant_id", item.MerchantId);
                    cmd.Parameters.AddWithValue("@jobNumber", item.JobNumber ?? string.Empty);
                    cmd.Parameters.AddWithValue("@procurement_code", procurementCode ?? string.Empty);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reloads the Transaction from the database
        /// </summary>
        /// <param name="item">The transaction</param>
        public void Refresh(Transaction item) {
            // Ids of 0 or below skip the query. When no row matches, the item keeps all its
            // current values; nothing is cleared.
            if (item.Id > 0) {
                using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                    using (SqlCommand cmd = new SqlCommand($@"{SQL_FIELD_LIST}
{SQL_FROM_CLAUSE}WHERE ach.Ach_Id = @Ach_Id", cn)) {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = 0;
                        cmd.Parameters.AddWithValue("@Ach_Id", item.Id);
                        cn.Open();
                        using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow)) {
                            if (reader.Read()) {
                                // Overwrites the item's fields from the row through the ordinal
                                // mapper.
                                this.Refresh(reader, item);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the list of posted ACH transactions with an open 'Z' second response
        /// </summary>
        /// <returns>The list of ACH transactions</returns>
        public IList<Transaction> GetOpenZTransactions() {
            // Returns every posted row whose second response type is 'Z' and whose
            // ZDeposit_Check_Id equals 1. Rows are in no particular order because the query has no
            // ORDER BY.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand($@"{SQL_FIELD_LIST}
{SQL_FROM_CLAUSE}WHERE ach.ZDeposit_Check_Id = 1 AND ach.Second_Response_Type = 'Z' AND ach.Posted = 'Y'", cn)) {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cn.Open();
                    using (IDataReader reader = cmd.ExecuteReader()) {
                        // Returning inside the using blocks is fine here because FetchList has
                        // already copied all rows into a list before the reader and connection are
                        // disposed.
                        return this.FetchList(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list of ready transactions
        /// </summary>
        public IList<Transaction> GetReadyTransactions(string merchantId, DateTime? holdDate = default(DateTime?)) {
            // Selects rows with Trans_Status READY for one merchant whose Hold_Date falls on or
            // before the cutoff, oldest ACH_Id first. A NULL Hold_Date never satisfies the <=
            // test, so such rows are never returned.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand($@"{SQL_FIELD_LIST}
{SQL_FROM_CLAUSE}WHERE ach.Trans_Status = 'READY' AND ach.Merchant_Id = @Merchant_Id AND ach.Hold_Date <= @Hold_Date
ORDER BY ach.ACH_Id", cn)) {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@Merchant_ID", merchantId);
                    // With no holdDate, the cutoff is today at midnight. For example, a row held
                    // until tomorrow is skipped, and one held until today or earlier is returned.
                    cmd.Parameters.AddWithValue("@Hold_Date", holdDate ?? DateTime.Today.Date);
                    cn.Open();
                    using (IDataReader reader = cmd.ExecuteReader()) {
                        return this.FetchList(reader);
                    }
                }
            }
        }

        #region AR Tables related to ACH table (AR_ACH_Invoice)

        /// <summary>
        /// Sets whether the AR_Invoices of an ACH transaction have pending ACH Transactions
        /// </summary>
        /// <param name="achId">The ACH id</param>
        /// <param name="hasPending">Whether the invoices have pending transactions</param>
        public void UpdateHasPendingEftByAchId(int achId, bool hasPending = false) {
            // Sets Has_Pending_EFT on every AR_Invoice linked to this ACH id through
            // AR_ACH_Invoice. The flag is 'N' by default; with no linked invoices, no rows change.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand(@"UPDATE i set i.Has_Pending_EFT = @hasPending FROM dbo.AR_Invoice i INNER JOIN dbo.AR_ACH_Invoice achi on achi.Invoice_Id = i.Invoice_Id INNER JOIN dbo.AR_ACH ach on ach.ACH_Id = achi.ACH_Id WHERE ach.ACH_Id = @achId", cn)) {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@hasPending", hasPending ? "Y" : "N");
                    cmd.Parameters.AddWithValue("@achId", achId);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// This procedure adds a new ACH_Invoice and updates the deposit check detail with the ach invoice id
        /// </summary>
        /// <returns>the added ACH_Invoice Identifier</returns>
        public int AddAchInvoice(int achId, int invoiceNumber, decimal invoiceAmount) {
            // Calls dbo.ACH_Invoice_Add and returns the new AR_ACH_Invoice id from the output
            // parameter.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Invoice_Add", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@invoice_number", invoiceNumber);
                    cmd.Parameters.AddWithValue("@amount", invoiceAmount);
                    cmd.Parameters.Add("@ach_invoice_id", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                    cn.Open();
                    cmd.ExecuteNonQuery();
                    if (cmd.Parameters["@ach_invoice_id"].Value != null) {
                        // A DBNull output maps to -1, the same value returned at the end of the
                        // method, so -1 is the only "not created" signal.
                        return cmd.Parameters["@ach_invoice_id"].Value == DBNull.Value ? -1 : (int)cmd.Parameters["@ach_invoice_id"].Value;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// This procedure updates an AR_ACH_Invoice record to mark that it has been posted
        /// </summary>
        public void UpdateAchInvoice(int achInvoiceId, int achId, int invoiceNumber, decimal invoiceAmount, int depositCheckDetailId) {
            // Runs dbo.ACH_Invoice_Upd, passing the full link row plus the deposit check detail id
            // it should reference.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Invoice_Upd", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_invoice_id", achInvoiceId);
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@invoice_number", invoiceNumber);
                    cmd.Parameters.AddWithValue("@amount", invoiceAmount);
                    cmd.Parameters.AddWithValue("@deposit_check_detail_id", depositCheckDetailId);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// This procedure is used to remove an entry from the AR_ACH_Invoice table
        /// </summary>
        public void DeleteAchInvoice(int achInvoiceId) {
            // Removes a single AR_ACH_Invoice row by its own id; the ACH row itself is not
            // touched.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Invoice_Del", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_invoice_id", achInvoiceId);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion


        /// <summary>
        /// Updates the CCBridge token on the ach_direct_token field
        /// </summary>
        /// <param name="achId">The ACH id of the transaction to be updated</param>
        /// <param name="token">The token used to change the value</param>
        public bool UpdateToken(int achId, string token) {
            // Passes the new token to dbo.SEFT_ACH_Update_Token. The result is always true; a
            // failure surfaces only as an exception.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.SEFT_ACH_Update_Token", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@new_token", token);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }
        
        /// <summary>
        /// Set a Transaction to a voided status and mark it so it can not be processed
        /// </summary>
        /// <param name="achTransaction">The transaction being voided</param>
        /// <param name="userCode">The qualelix userCode</param>
        /// <param name="tooOldDays">For reporting purposes only; if the void is being performed
        /// because a transaction is too old, this can be populated to assist in reporting for why 
        /// the void was initiated.</param>
        /// <returns>The result of the void, holding any problems that occurred.</returns>
        public ProcessResult VoidTransaction(IAchTransaction achTransaction, string userCode, int tooOldDays = 0) {
           // Voids a transaction only when its status is READY or ORPHANED. For invoice-type
           // transactions, it first clears the invoices' pending flag and deletes each
           // AR_ACH_Invoice link, then marks the row voided and writes a customer log entry.
           // Problems are collected in the returned ProcessResult instead of being thrown, except
           // for the status test, which runs outside the try block.
           var result = new ProcessResult();

            // The match is exact and case-sensitive against the upper-cased enum name. For
            // example, "READY" passes, "Ready" fails, and a null TransStatus throws
            // NullReferenceException to the caller.
            if (achTransaction.TransStatus.Equals(TransactionStatus.Ready.ToString().ToUpper())
                || achTransaction.TransStatus.Equals(TransactionStatus.Orphaned.ToString().ToUpper())) {

                try {
                    // The per-step work goes through TransactionDataService, which reports
                    // ProcessProblemItem results, rather than through the methods of this class.
                    var transHandler = new TransactionDataService(_ConnectionString);
                    var procRes = new ProcessProblemItem();
                    // Invoice Ach voids have ar_ach_invoice rows to deal with
                    if (achTransaction.TypeUAIM.Equals("I")) {
                        procRes = transHandler.UpdateHasPendingEftByAchId(achTransaction.AchId, false);
                        if (procRes.Problem != ProcessProblem.None) {
                            // typically this won't be considered an error
                            result.AddProblem(procRes);
                        }
                        // Each link is deleted on its own; a failed delete is recorded and the
                        // loop goes on with the rest.
                        var achArInvoices = transHandler.GetAchInvoices(achTransaction.AchId);
                        foreach (var achInvoice in achArInvoices) {
                            procRes = transHandler.DeleteAchInvoice(achInvoice.AchInvoiceId, achTransaction.AchId);
                            if (procRes.Problem != ProcessProblem.None) {
                                result.AddProblem(procRes);
                            }
                        }
                    }

                    // don't mark as voided if there are any errors above
                    if (!result.HasProblems) {
                        // mark transaction as voided in Qualelix
                        procRes = transHandler.UpdateTransactionOnVoid(achTransaction.AchId, DateTime.Now, userCode);
                        // If the void update reports a problem, no log entry is written.
                        if (procRes.Problem != ProcessProblem.None) {
                            result.AddProblem(procRes);
                        } else {
                            // The log is written only after a successful void update. DateTime.Now
                            // is read again here, so the logged time can differ slightly from the
                            // one stored with the void.
                            QualelixLogVoidTransaction(achTransaction, DateTime.Now, userCode, tooOldDays);
                        }
                    }
                } catch (Exception e) {
                    // Any exception, including one from the log write after a successful void,
                    // becomes a VoidTransactionFailed problem carrying all nested exception
                    // messages.
                    var err = string.Format("TransactionHandler.VoidTransaction: Exception while voiding ACH Id {0}: {1}"
                        , achTransaction.AchId, ServiceLogHelper.AllExceptionMessages(e));
                    result.AddProblem(ProcessProblem.VoidTransactionFailed, err, false, e);
                }
            } else {
                // Rows in any other status are left untouched, and the result reports why.
                result.AddProblem(ProcessProblem.VoidTransactionFailed,
                    "ACH transaction status must be 'ready' or 'orphaned'.");
            }

            return result;
        }

        /// <summary>
        /// Set the Transaction as Inactive in the database
        /// </summary>
        /// <param name="achId">The ACH id of the transaction</param>
        public bool InactivateTransaction(int achId) {
            // Passes the id to dbo.SEFT_AchTransactionInactivate and always returns true; errors
            // surface only as exceptions.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.SEFT_AchTransactionInactivate", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        /// <summary>
        /// Updates the AR_ACH response fields
        /// </summary>
        public void UpdateTransactionResponse(int achId, TransactionResult result, string readyToPost, string cardType, string traceNumber, string lastFour, string expMonth, string expYear) {
            // Adapts a processor result to the id overload of Response. A null ResponseType
            // becomes a space character, and a null ResponseCode an empty string. An empty
            // ResponseType string would throw on [0]. readyToPost is true only for exactly "Y", so
            // "y" counts as not ready.
            this.Response(achId, result.ResponseType?[0] ?? ' ', result.ResponseCode ?? "", readyToPost == "Y", result.AuthCode, traceNumber, cardType, lastFour, expMonth, expYear);
        }

        /// <summary>
        /// Updates the AR_ACH response fields
        /// </summary>
        public void UpdateTransactionResponse(Transaction trans, TransactionResult result, string readyToPost, string cardType, string traceNumber, string lastFour, string expMonth, string expYear) {
            // Same adaptation as above, but it goes through the Transaction overload, so the
            // in-memory response slots and fields are also updated.
            this.Response(trans, result.ResponseType?[0] ?? ' ', result.ResponseCode ?? "", readyToPost == "Y", result.AuthCode, traceNumber, cardType, lastFour, expMonth, expYear);
        }

        /// <summary>
        /// Marks an ACH transaction, by its ACH_Id, as settled at the bank.
        /// </summary>
        public void UpdateTransactionSettled(int achId, DateTime settledDate) {
// Writes the settled date and sets Trans_Status to SETTLED in one statement. An unknown id updates
// nothing and raises no error.
const string sql = @"UPDATE dbo.AR_ACH SET SettledDate = @Settled_Date, Trans_Status = 'SETTLED' WHERE ACH_Id = @ACH_Id;";

            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand(sql, cn)) {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ACH_Id", achId);
                    cmd.Parameters.AddWithValue("@Settled_Date", settledDate);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// This procedure marks a transaction as submitted, prior to sending it to the gateway.
        /// </summary>
        /// <param name="trans">The ACH transaction to be updated</param>
        public int UpdateTransactionPreSubmission(Transaction trans) {
            // Claims a READY row for submission. It returns -1 when the status is not READY, after
            // copying the actual status onto trans. Otherwise it returns the number of rows the
            // guarded update changed: 1 when claimed, 0 when the row was already submitted.
            var status = GetTransStatus(trans.Id);
            // check that trans-id is in "ready" status, if not, don't allow submit.
            if (!status.Equals(TransactionStatus.Ready.ToString().ToUpper())) {
                // An id with no row reads back as an empty status, so it also ends up here with
                // -1.
                trans.TransStatus = status;
                return -1;
            }

            // The in-memory flags are set before the update runs, so trans shows Submitted even
            // when the update then changes 0 rows.
            trans.SubmittedDate = DateTime.Now;
            trans.Submitted = true;

            int ret;
            using (var cn = new SqlConnection(_ConnectionString)) {
                // The Submitted <> 'Y' guard makes a second claim on the same row change nothing
                // and return 0. A NULL Submitted value does not satisfy <> 'Y' in SQL, so such a
                // row is not claimed either.
                using (var cmd = new SqlCommand(
    @"UPDATE AR_ACH set Submitted = 'Y', Submit_Date = @submitDate, Trans_Status = @status WHERE ACH_Id = @achId AND Submitted <> 'Y'"
                    , cn)) {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@submitDate", trans.SubmittedDate);
                    // A claimed row is stored as ORPHANED, not submitted. It stays in that state
                    // until a later call writes another status, and VoidTransaction accepts it.
                    // The in-memory TransStatus is not updated here.
                    cmd.Parameters.AddWithValue("@status", TransactionStatus.Orphaned.ToString().ToUpper());
                    cmd.Parameters.AddWithValue("@achId", trans.Id);
                    cn.Open();
                    // ExecuteNonQuery returns the number of rows affected, which becomes the
                    // method's result.
                    ret = cmd.ExecuteNonQuery();
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets the transaction_status for an ach trans
        /// </summary>
        public string GetTransStatus(int achId) {
            // Returns an empty string both when the row is missing and when Trans_Status is NULL,
            // so callers cannot tell those two cases apart.
            string status = string.Empty;
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand(@"select isnull(Trans_Status, '') from AR_ACH where ACH_Id = @achId", cn)) {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@achId", achId);
                    cn.Open();
                    using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow)) {
                        if (reader.Read()) {
                            status = reader.GetString(0);
                        }
                    }
                }
            }
           return status;
        }

        /// <summary>
        /// Updates a transaction after re-settling. 
        /// </summary>
        /// <param name="originalAchId">The ACH id of the original transaction</param>
        /// <param name="newAchId">The ACH id of the new transaction</param>
        public void UpdateReSettled(int originalAchId, int newAchId) {
            // Links a replacement row to the original one, then points every other row that shares
            // the new row's trace number at it. For example, with new id 5021, each such row gets
            // Trace_Number and Trans_Reference set to "SEE ACH ID:5021". The new row keeps its own
            // trace number because of the ACH_Id <> test. If its trace number is NULL, the IN list
            // matches nothing.
            using (var cn = new SqlConnection(_ConnectionString)) {
                using (var cmd = new SqlCommand(
    @"UPDATE dbo.AR_ACH
SET Previous_ACH_Id = @Original_ACH_Id
WHERE ACH_Id = @New_ACH_Id;
UPDATE dbo.AR_ACH
SET Trace_Number = 'SEE ACH ID:' + CAST(@New_ACH_ID AS varchar(10)),
	Trans_Reference = 'SEE ACH ID:' + CAST(@New_ACH_ID AS varchar(10))
WHERE Trace_Number IN(SELECT Trace_Number FROM dbo.AR_ACH WHERE ACH_Id = @New_ACH_ID)
	AND ACH_Id <> @New_ACH_Id;"
                    , cn)) {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@Original_ACH_Id", originalAchId);
                    cmd.Parameters.AddWithValue("@New_ACH_Id", newAchId);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// sets submitted = 'Y' and updates trans_status
        /// </summary>
        public void UpdateTransactionSubmitted(int achId, string submitted, string transReference, string transStatus, string transMessage) {
            // Passes the submitted flag, gateway reference, status and message straight to
            // dbo.SEFT_ACH_Trans_Submitted, with no conversion or defaults.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.SEFT_ACH_Trans_Submitted", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@Submitted", submitted);
                    cmd.Parameters.AddWithValue("@trans_reference", transReference);
                    cmd.Parameters.AddWithValue("@trans_status", transStatus);
                    cmd.Parameters.AddWithValue("@trans_message", transMessage);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Updates credit card transaction with 
        /// </summary>
        /// <param name="achId">The ACH id of the transaction to be updated</param>
        /// <param name="holdDate">The hold date</param>
        public bool UpdateCreditCardDetails(int achId, int creditCardId, string description, DateTime holdDate) {
            // Passes the customer card id, description and hold date to
            // dbo.SEFT_ACH_Transaction_CC_Update. It always returns true; failures throw.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.SEFT_ACH_Transaction_CC_Update", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@customerCCId", creditCardId);
                    cmd.Parameters.AddWithValue("@description", description);
                    cmd.Parameters.AddWithValue("@holdDate", holdDate);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        /// <summary>
        /// Updates bank transaction with 
        /// </summary>
        /// <param name="achId">The ACH id of the transaction to be updated</param>
        /// <param name="holdDate">The hold date</param>
        public bool UpdateBankDetails(int achId, int bankId, string description, DateTime holdDate) {
            // Bank counterpart of UpdateCreditCardDetails, using
            // dbo.SEFT_ACH_Transaction_Bank_Update with a customer bank id. It also always returns
            // true.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.SEFT_ACH_Transaction_Bank_Update", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@customerBankId", bankId);
                    cmd.Parameters.AddWithValue("@description", description);
                    cmd.Parameters.AddWithValue("@holdDate", holdDate);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a new transaction
        /// </summary>
        /// <param name="achId">The ACH id of the transaction being used</param>
        /// <param name="refundAmount">The refund amount</param>
        public string RefundTransaction(int achId, decimal refundAmount, string authCode, string status, string reference, string message, string userCode) {
            // Runs dbo.SEFT_ACH_Trans_Refund for the given ACH id and amount and returns the
            // procedure's message text.
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.SEFT_ACH_Trans_Refund", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@achId", achId);
                    cmd.Parameters.AddWithValue("@refundAmt", refundAmount);
                    cmd.Parameters.AddWithValue("@authCode", authCode);
                    cmd.Parameters.AddWithValue("@tranStatus", status);
                    cmd.Parameters.AddWithValue("@tranRef", reference);
                    cmd.Parameters.AddWithValue("@tranMsg", message);
                    cmd.Parameters.AddWithValue("@userCode", userCode);
                    // The message output holds at most 200 characters.
                    cmd.Parameters.Add("@returnMsg", System.Data.SqlDbType.NVarChar, 200).Direction = System.Data.ParameterDirection.Output;
                    cn.Open();
                    cmd.ExecuteNonQuery();
                    if (cmd.Parameters["@returnMsg"].Value != null) {
                        // A DBNull message is returned as an empty string, the same as the
                        // fallback at the end of the method.
                        return cmd.Parameters["@returnMsg"].Value == DBNull.Value ? string.Empty : (string)cmd.Parameters["@returnMsg"].Value;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Updates the AR_ACH trans_status
        /// </summary>
        public void SetTransStatus(int achId, TransactionStatus status) {
            // Ids below 2, including 0 and negatives, are ignored and nothing is written.
            if (achId < 2) {
                return;
            }
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand(@"update AR_ACH set Trans_Status = @TransStatus where ACH_Id = @AchId", cn)) {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ACHId", achId);
                    // Stored as the upper-cased enum name, for example TransactionStatus.Ready
                    // becomes "READY", which is the form the status checks in this class compare
                    // against.
                    cmd.Parameters.AddWithValue("@TransStatus", status.ToString().ToUpper());
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Locks a transaction
        /// </summary>
        public LockTableParameters LockTransaction(int achId, string userCode = "QualelixEFTService") {
            // Locks one transaction through AcquireLock, using the ACH id in text form as the lock
            // code. For example, id 42 locks code "42".
            return AcquireLock(PaymentProcessingConstants.LockTableTableNameTx, achId.ToString(), userCode);
        }

        /// <summary>
        /// Locks a batch
        /// </summary>
        public LockTableParameters LockBatch(string batchName) {
            // Locks a batch by name. No user code is passed, so AcquireLock records its own
            // default.
            return AcquireLock(PaymentProcessingConstants.LockTableTableNameBatch, batchName);
        }

        /// <summary>
        /// A LockTableId of 0 means the lock was not granted, and ErrMsg then holds the procedure's
        /// message. Only a null or non-integer id throws. This call uses a 30-second timeout where
        /// the others use none. A null or empty userCode is recorded as
        /// "QualelixPaymentProcessing".
        /// </summary>
        private LockTableParameters AcquireLock(string tableName, string code, string userCode = null) {
            using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                using (SqlCommand cmd = new SqlCommand("dbo.SEFT_LockTable_Acquire", cn)) {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 30;
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@userCode", string.IsNullOrEmpty(userCode) ? "QualelixPaymentProcessing" : userCode);
                    // The lock time comes from the application server's local clock, not the
                    // database clock.
                    cmd.Parameters.AddWithValue("@lockTime", DateTime.Now);
                    cmd.Parameters.AddWithValue("@form", string.Empty);
                    cmd.Parameters.AddWithValue("@description", PaymentProcessingConstants.LockTableDescription);
                    cmd.Parameters.AddWithValue("@tableOrProc", PaymentProcessingConstants.LockTableTableOrProc);
                    cmd.Parameters.AddWithValue("@applicationId", PaymentProcessingConstants.LockTableApplicationId);
                    cmd.Parameters.Add("@locktableId", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                    // A size of -1 declares the message output as nvarchar(max).
                    cmd.Parameters.Add("@errMsg", System.Data.SqlDbType.NVarChar, -1).Direction = System.Data.ParameterDirection.Output;
                    cn.Open();
                    cmd.ExecuteNonQuery();
                    object idRaw = cmd.Parameters["@locktableId"].Value;
                    if (idRaw == null) {
                        throw new QualelixEftException("LocktableId is null");
                    }

                    int lockId;
                    // A DBNull id is not null, but its ToString gives an empty string, so TryParse
                    // fails and this exception is thrown.
                    if (!int.TryParse(idRaw.ToString(), out lockId)) {
                        throw new QualelixEftException($"LocktableID is not integer: {idRaw}");
                    }

                    var lockParms = new LockTableParameters {LockTableId = lockId};
                    // The error message is read only for a refused lock. A DBNull message becomes
                    // an empty string through ToString.
                    if (lockId == 0) {
                        lockParms.ErrMsg = cmd.Parameters["@errMsg"].Value.ToString();
                    }

                    return lockParms;
                }
            }
        }

        /// <summary>
        /// Releases a lock by the id AcquireLock returned. Failures are caught and handed to
        /// QualelixEftExceptions.TryEmailError, never rethrown, so the caller gets no sign that the
        /// release did not happen.
        /// </summary>
        public void ReleaseLock(int lockTableId) {
            try {
                using (SqlConnection cn = new SqlConnection(_ConnectionString)) {
                    using (SqlCommand cmd = new SqlCommand(@"dbo.LockTable_Release", cn)) {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandTimeout = 0;
                        cmd.Parameters.AddWithValue("@lockTableId", lockTableId);
                        cn.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (Exception e) {
                QualelixEftExceptions.TryEmailError(e, "Exception in TransactionHandler::ReleaseLock.", false);
            }
        }

        #region QualelixLogging

        /// <summary>
        /// Writes a customer edit log entry describing a voided transaction.
        /// </summary>
        private void QualelixLogVoidTransaction(IAchTransaction transaction, DateTime voidDate, string userCode, int tooOldDays) {
            // Maps the one-letter Type_UAIM code to a label for the log text. An unknown or null
            // code gives an empty label.
            string type;
            switch (transaction.TypeUAIM) {
                case "U":
                    type = "Unapplied Cash";
                    break;
                case "A":
                    type = "Advance Deposit";
                    break;
                case "I":
                    type = "Invoice";
                    break;
                case "M":
                    type = "Miscellaneous";
                    break;
                default:
                    type = "";
                    break;
            }

            // (REF: 12345678910)
            string reference = transaction.TransactionReference.IsNullOrEmpty()
                        ? "" : "(REF: " + transaction.TransactionReference + ")";

            // The resource string receives, in order, the void date, type label, card type, last
            // four digits, invoice amount as currency in the current culture, and the reference
            // text. Null card fields are passed as empty strings.
            string comment = string.Format(Resources.LogVoidedTransactionUserComment, voidDate, type
                , transaction.CardType ?? "", transaction.LastFourDigits ?? ""
                , transaction.InvoiceAmount.ToString("C", CultureInfo.CurrentCulture), reference);

            // For example, ACH id 42 voided by user code U1 with tooOldDays 90 gives "Voided
            // orphaned transaction for ACH Id 42 by U1 because it is older than 90 days." With
            // tooOldDays 0 or less, the clause is left out.
            string systemComment = $"Voided orphaned transaction for ACH Id {transaction.AchId} by {userCode}";
            if (tooOldDays > 0) {
                systemComment += $" because it is older than {tooOldDays} days";
            }
            systemComment += ".";

            // The log entry is filed against the customer number, not the ACH id.
            this.AddQualelixLog(userCode, transaction.CustomerNumber, comment, systemComment);
        }
        

        /// <summary>
        /// Every entry is written as an Add edit on AR_Customer, keyed by Customer_Number. The
        /// system comment is empty unless one is given.
        /// </summary>
        private void AddQualelixLog(string userCode, string customerNumber, string userComment, string systemComment = "") {
            Data.Customers.EditLog.Add(_ConnectionString, userCode, "AR_Customer", Customers.EditType.Add, "Customer_Number", customerNumber, userComment, systemComment);
        }

        #endregion
    }
}

/*
 * Reads and writes EFT transaction rows in AR_ACH, along with their invoice links, settlement
 * results and update-log entries, in a SQL Server database. Most reads go through the injected
 * connection factory's CreateQuery, using stored procedures or parameterized text. Inserts and
 * updates instead open their own SqlConnection from the factory's connection string. Error
 * handling varies by method: some catch the error, email it and return an empty list, null or
 * false, while others let exceptions reach the caller. The only shared state is the connection
 * factory and an optional user code, which decides whether AddTransaction writes an edit log.
 * Locking goes through TransactionDataService, and AlreadyProcessed checks the update-log columns
 * whose values AddAchUpdateLog passes to its procedure.
 */
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.DataServices;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Processors;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.Data.Processors
{
    /// <summary>
    /// Keeps no connection open between calls: every query or SqlConnection a method creates is
    /// disposed before that method returns, so one instance can serve many calls in sequence.
    /// </summary>
    public class ACHTransactionHandler
    {
        /// <summary>
        /// Supplies both CreateQuery and the ConnectionString; the methods that build SqlCommand
        /// directly use only its ConnectionString.
        /// </summary>
        private readonly ISedonaConnectionFactory _db;
        /// <summary>
        /// Stays null unless the two-argument constructor supplied a value. While it is null,
        /// AddTransaction skips the edit log; LogEdit itself would fall back to
        /// EditLog.DefaultUser.
        /// </summary>
        private readonly string _UserCode = null;


        /// <summary>
        /// Leaves _UserCode null, so inserts made through this instance are not edit-logged. A null
        /// factory is accepted here and only fails when a method first uses it.
        /// </summary>
        public ACHTransactionHandler(ISedonaConnectionFactory db)
        {
            try
            {
                _db = db;
            }
            catch(Exception exc)
            {
                SedonaEftExceptions.TryEmailError(exc);
            }
        }

        /// <summary>
        /// Same as the single-argument form, plus a user code that turns on edit logging in
        /// AddTransaction and is recorded as the user in that log.
        /// </summary>
        public ACHTransactionHandler(ISedonaConnectionFactory db, string userCode)
        {
            try
            {
                _db = db;
                _UserCode = userCode;
            }
            catch(Exception exc)
            {
                SedonaEftExceptions.TryEmailError(exc);
            }
        }


        /// <summary>
        /// Builds its own SedonaConnectionFactory. A null or empty string throws
        /// ArgumentNullException at construction instead of failing at the first query.
        /// </summary>
        public ACHTransactionHandler(string connectionString)
        {
            if(!string.IsNullOrEmpty(connectionString)) _db = new SedonaConnectionFactory(connectionString);
            else throw new ArgumentNullException("Missing Connection String!");
        }


        /// <summary>
        /// Returns a list of transactions that match the filters
        /// </summary>
        /// <returns>List of transactions</returns>
        public IList<AchTransaction> GetAchTransactions(AchTransactionFilters filters)
        {
            // Any exception, from the main procedure or from a payment-method lookup, is emailed
            // and turned into an empty list. Callers therefore cannot tell a failure from a filter
            // with no matches, and filters may already hold new totals when a later lookup fails.
            try
            {
                IList<AchTransaction> transactions;

                using (var query = _db.CreateQuery("SEFT_Get_ACHTransactions", CommandType.StoredProcedure, null))
                {
                    // Boolean filters go to the procedure as 'Y'/'N' strings, except
                    // IsOrderByDateField, which is sent as a real Boolean below.
                    query.AddParameter("BranchID", filters.BranchId, DbType.Int32, ParameterDirection.Input);
                    query.AddParameter("HoldDate", filters.HoldDate, DbType.DateTime, ParameterDirection.Input);
                    query.AddParameter("CreditCard", filters.CreditCard, DbType.String, ParameterDirection.Input);
                    query.AddParameter("MerchantId", filters.MerchantId, DbType.String, ParameterDirection.Input);
                    query.AddParameter("Status", filters.TransactionStatus, DbType.String, ParameterDirection.Input);
                    query.AddParameter("ApplyPaging", filters.ApplyPaging ? "Y" : "N", DbType.String, ParameterDirection.Input);
                    query.AddParameter("PageNum", filters.PageNum, DbType.Int32, ParameterDirection.Input);
                    query.AddParameter("PageRows", filters.PageRows, DbType.Int32, ParameterDirection.Input);
                    query.AddParameter("IncludeInactive", filters.IncludeInactive ? "Y" : "N", DbType.String, ParameterDirection.Input);
                    // Null clause strings are replaced by empty strings so the procedure always
                    // receives a value for both.
                    query.AddParameter("FilterWhere", filters.WhereClause ?? "", DbType.String, ParameterDirection.Input);
                    query.AddParameter("OrderByClause", filters.OrderByClause ?? "", DbType.String, ParameterDirection.Input);
                    query.AddParameter("IsOrderByDateField", filters.IsOrderByDateField, DbType.Boolean, ParameterDirection.Input);
                    // The two output parameters carry the total row count and total amount back to
                    // the caller through filters. TotalRows is declared as a 4-byte int and
                    // TotalAmount as money.
                    var totalRowsParam = new SqlParameter("TotalRows", SqlDbType.Int, 4) { Direction = ParameterDirection.Output };
                    query.Parameters.Add(totalRowsParam);
                    var amountParam = new SqlParameter("TotalAmount", SqlDbType.Money) { Direction = ParameterDirection.Output };
                    query.Parameters.Add(amountParam);

                    // SqlClient fills output parameters only after the reader is closed, which is
                    // why the totals are read after this using block has disposed it.
                    using (var reader = query.ExecuteReader())
                    {
                        transactions = AchTransaction.ReadTransactions(reader);
                    }
                    filters.TotalRows = (int?)(totalRowsParam.Value ?? 0) ?? 0;
                    // A NULL total arrives as DBNull and becomes 0; otherwise the money value is
                    // unboxed as a decimal.
                    filters.TotalAmount = (amountParam.Value == DBNull.Value) ? 0 : (decimal?)(amountParam.Value ?? decimal.Zero) ?? 0;

                } // Dispose query

                // Payment method for bank-account rows, found by joining AR_ACH to
                // AR_Customer_Bank on Bank_Id and then to AR_Payment_Method.
                var bankQry = @"select Payment_Method_Code from AR_Payment_Method m 
                              join AR_Customer_Bank b on b.Payment_Method_Id = m.Payment_Method_Id 
                              join AR_ACH ach on ach.Bank_Id = b.Bank_Id where ACH_Id = @achId";

                // Card rows reach AR_Customer_CC through ACH_Direct_Token instead of a bank id,
                // then join to AR_Payment_Method the same way.
                var creditCardQry = @"select Payment_Method_Code from AR_Payment_Method m 
                                    join AR_Customer_CC b on b.Payment_Method_Id = m.Payment_Method_Id 
                                    join AR_ACH ach on ach.ACH_Direct_Token = b.ACH_Direct_Token where ACH_Id = @achId";

                // Runs one extra query per returned row, so a page of 50 rows costs 51 round
                // trips. Each lookup replaces any PaymentMethodCode already on the object.
                foreach (var transaction in transactions)
                {
                    var qry = transaction.IsCreditCard ? creditCardQry : bankQry;
                    // IsCreditCard picks which of the two join paths is used, so a row with the
                    // wrong flag looks in the wrong customer table and ends up with 'N/A'.
                    using (var query = _db.CreateQuery(qry, CommandType.Text, null))
                    {
                        query.AddParameter("@achId", transaction.AchId, DbType.Int32, ParameterDirection.Input);
                        using (var reader = query.ExecuteReader())
                        {
                            // Only the first matching row is read. With no row the code is 'N/A',
                            // which is also the default passed to ReadString for the column.
                            transaction.PaymentMethodCode = reader.Read() ? reader.ReadString("Payment_Method_Code", "N/A") : "N/A";
                        }
                    }
                }
                return transactions;
            }
            catch(Exception exc)
            {
                SedonaEftExceptions.TryEmailError(exc);
            }
            // Reached only after the catch above has emailed an exception.
            return new List<AchTransaction>();
        }


        /// <summary>
        /// Returns a transaction by the given id.
        /// </summary>
        /// <param name="achId">Primary key for the AR_ACH table</param>
        /// <returns>An AchTransaction object or null if no record is found</returns>
        public AchTransaction GetTransaction(int achId)
        {
            // Has no try/catch, so database errors reach the caller, unlike in GetAchTransactions.
            // Returns null when the procedure yields no row, and maps only the first row.
            using (var query = _db.CreateQuery("SEFT_Get_ACHTransactionByID", CommandType.StoredProcedure, null))
            {
                query.AddParameter("achId", achId, DbType.Int32, ParameterDirection.Input);
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var transaction = new AchTransaction();
                        // Nullable numeric columns fall back to fixed values: ACH_Id, AVS_Response
                        // and ZDeposit_Check_Id to 0, and the amount fields to zero.
                        transaction.AchId = reader.ReadInt("ACH_Id") ?? 0;
                        transaction.BranchName = reader.ReadString("BranchName");
                        transaction.BranchCode = reader.ReadString("Branch_Code");
                        transaction.CustomerNumber = reader.ReadString("Customer_Number");
                        transaction.CustomerName = reader.ReadString("Customer_Name");
                        transaction.InvoiceAmount = reader.ReadDecimal("Amount") ?? decimal.Zero;
                        transaction.TypeUAIM = reader.ReadString("Type_UAIM");
                        transaction.InvoiceNumber = reader.ReadString("Invoice_Number");
                        transaction.ResponseCode = reader.ReadString("Response_Code");
                        transaction.ResponseType = reader.ReadString("Response_Type");
                        // Reads Posted twice so that an empty string also becomes 'N', not only
                        // the value ReadString supplies as its default.
                        transaction.Posted = reader.ReadString("Posted", "N").IsNullOrEmpty() ? "N" : reader.ReadString("Posted", "N");
                        transaction.LastFourDigits = reader.ReadString("Last_Four_Digits");
                        // Builds the masked display form: a stored last four of '6789' gives
                        // '****6789'.
                        transaction.AccountNumber = "****" + reader.ReadString("Last_Four_Digits");
                        transaction.AchToken = reader.ReadString("ACH_Direct_Token");
                        // A NULL Payment_Method_Id is replaced by 1, not 0.
                        transaction.PaymentMethodId = reader.ReadInt("Payment_Method_Id") ?? 1;
                        transaction.PaymentMethodCode = reader.ReadString("Payment_Method_Code", "N/A");
                        transaction.CardType = reader.ReadString("Card_Type");
                        transaction.MerchantId = reader.ReadString("Merchant_Id");
                        transaction.CreditCardExpirationMonth = reader.ReadString("Expiration_Month");
                        // The year is normalized by the ToFourDigitYear extension; a NULL year
                        // reaches it as an empty string.
                        transaction.CreditCardExpirationYear = reader.ReadString("Expiration_Year", "").ToFourDigitYear();
                        transaction.NameOnCreditCard = reader.ReadString("Name_On_Card");
                        transaction.CardNumber = reader.ReadString("Card_Number");
                        transaction.Submitted = reader.ReadString("Submitted", "N");
                        transaction.SubmittedDate = reader.ReadDate("Submit_Date");
                        transaction.HoldDate = reader.ReadDate("Hold_Date");
                        transaction.Voided = reader.ReadString("Voided", "N");
                        transaction.VoidReason = reader.ReadString("Void_Reason");
                        // AuthorizationCode, TransStatus, CheckingOrSavings and Description are
                        // read with an empty default before ToUpper, so lower-case database values
                        // come back upper-cased.
                        transaction.AuthorizationCode = reader.ReadString("Authorization_Code", "").ToUpper();
                        transaction.TransStatus = reader.ReadString("Trans_Status", "").ToUpper();
                        transaction.TransMessage = reader.ReadString("Trans_Message");
                        transaction.TransactionReference = reader.ReadString("Trans_Reference");
                        transaction.TraceNumber = reader.ReadString("Trace_Number");
                        transaction.ReadyToPost = reader.ReadString("Ready_To_Post");
                        transaction.IsCredit = reader.ReadString("Is_Credit", "N");
                        transaction.SettledDate = reader.ReadDate("SettledDate");
                        // Inactive defaults to 'Y' when the column is NULL, so such a row is
                        // treated as inactive.
                        transaction.Inactive = reader.ReadString("Inactive", "Y").ToUpper();
                        transaction.CategoryCode = reader.ReadString("Category_Code");
                        transaction.AccountCode = reader.ReadString("Account_Code");
                        transaction.InvNetDue = reader.ReadDecimal("Net_Due") ?? decimal.Zero;
                        transaction.CheckingOrSavings = reader.ReadString("Checking_Or_Savings", "").ToUpper();
                        transaction.BankAccountName = reader.ReadString("Bank_Account_Name");
                        transaction.BankRoutingNumber = reader.ReadString("Routing_Number");
                        transaction.BatchOrLive = reader.ReadString("Batch_Or_Live");
                        transaction.Description = reader.ReadString("TransDesc", "").ToUpper();
                        // MiscAccountCode reads the same Account_Code column as AccountCode, so
                        // after this load both properties hold the same value.
                        transaction.MiscAccountCode = reader.ReadString("Account_Code");
                        transaction.BatchCode = reader.ReadString("Batch_Code");
                        transaction.UserCode = reader.ReadString("UserCode");
                        // This is an exact comparison: only 'Y' sets the flag, and 'y', NULL or
                        // any other value gives false. IsSale below follows the same rule.
                        transaction.IsCreditCard = reader.ReadString("Credit_Card") == "Y";
                        transaction.BankName = reader.ReadString("BankName", "");
                        transaction.BankAccount = reader.ReadString("Bank_Account", "");
                        transaction.SecurityCode = reader.ReadString("Security_Code");
                        transaction.CustomerAddress = reader.ReadString("Customer_Address");
                        transaction.CustomerPostalCode = reader.ReadString("Customer_PostalCode");
                        transaction.CheckNumber = reader.ReadString("Check_Number");
                        transaction.IsSale = reader.ReadString("Is_Sale") == "Y";
                        transaction.AvsResponse = reader.ReadInt("AVS_Response") ?? 0;
                        transaction.SecondCode = reader.ReadString("Second_Response_Code");
                        transaction.SecondType = reader.ReadString("Second_Response_Type");
                        transaction.SecondDate = reader.ReadDate("Second_Response_Date");
                        transaction.ZDepositCheckId = reader.ReadInt("ZDeposit_Check_Id") ?? 0;
                        transaction.JobNumber = reader.ReadString("JobNumber");
                        transaction.ProcurementCode = reader.ReadString("Procurement_Code");
                        transaction.TaxAmount = reader.ReadDecimal("Tax_Amount") ?? 0;

                        // Leave off leading zeroes
                        if (transaction.InvoiceNumber == "0") transaction.InvoiceNumber = "";

                        return transaction;
                    }
                    return null;
                }
            } // Dispose query
        }


        /// <summary>
        /// Finds the primary key by Trans_Reference. Returns 0 when no row matches or the id is
        /// NULL. With several matches, the first row the server returns wins, since the query has
        /// no ORDER BY. Errors propagate to the caller.
        /// </summary>
        public int GetTransaction(string transactionReference)
        {
            using (var query = _db.CreateQuery("select ACH_Id from AR_ACH where Trans_Reference = @trans_ref", CommandType.Text, null))
            {
                query.AddParameter("trans_ref", transactionReference, DbType.String, ParameterDirection.Input);
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.ReadInt("ACH_Id") ?? 0;
                    }
                }
            } // Dispose query

            return 0;
        }


        /// <summary>
        /// The lock key is the ACH id as text, so 4812 becomes Code '4812'. A null or empty user
        /// code is replaced by 'SedonaEFTService'. The method returns the same object it passed to
        /// LockTableRecord, so any values that call sets on it reach the caller.
        /// </summary>
        public LockTableParameters LockAchRecord(int achId, string userCode = "")
        {
            // Each call builds a fresh TransactionDataService over the factory's connection
            // string; nothing is cached between lock and release.
            var transDS = new TransactionDataService(_db.ConnectionString);
            var param = new LockTableParameters
            {
                Code = achId.ToString(),
                UserCode = string.IsNullOrEmpty(userCode) ? "SedonaEFTService" : userCode
            };

            transDS.LockTableRecord(param);
            return param;
        }


        /// <summary>
        /// Only LockTableId is set on the parameters, so the release is identified by that id
        /// alone, with Code and UserCode left unset.
        /// </summary>
        public void ReleaseLockTableId(int lockTableId)
        {
            var transDS = new TransactionDataService(_db.ConnectionString);
            var param = new LockTableParameters { LockTableId = lockTableId };
            transDS.ReleaseLock(param);
        }


        /// <summary>
        /// Loads every transaction whose ACH id appears on an AR_Deposit_Check row of the given
        /// batch. Any failure, including a NULL ACH_Id, throws away the transactions gathered so
        /// far and returns an empty list after the error is emailed.
        /// </summary>
        public List<AchTransaction> GetDepositBatchTransactions(int depositBatchId)
        {
            var transactions = new List<AchTransaction>();
            var achIds = new List<int>();

            try
            {
                var qry = "SELECT ACH_Id from AR_Deposit_Check chk WHERE Deposit_Batch_Id = @depositBatchId";
                using (var query = _db.CreateQuery(qry, CommandType.Text, null))
                {
                    query.AddParameter("@depositBatchId", depositBatchId, DbType.Int32, ParameterDirection.Input);
                    using (var reader = query.ExecuteReader())
                    {
                        // All ids are collected and the reader is disposed before any
                        // GetTransaction call opens its own query.
                        while (reader.Read())
                        {
                            // Value throws for a NULL ACH_Id, and that exception ends the whole
                            // method in the catch below.
                            var id = reader.ReadInt("ACH_Id").Value;
                            achIds.Add(id);
                        }
                    }
                }

                foreach (var id in achIds)
                {
                    // Ids of 1 or less are skipped: ids 0, 1 and 57 load only 57. Ids with no
                    // transaction row are dropped because GetTransaction returns null for them.
                    if (id > 1)
                    {
                        AchTransaction trans = GetTransaction(id);
                        if (trans != null)
                            transactions.Add(trans);
                    }

                }

            }
            catch (Exception exc)
            {
                SedonaEftExceptions.TryEmailError(exc);
                return new List<AchTransaction>();
            }

            return transactions;
        }


        /// <summary>
        /// Returns whatever ReadAchTransactionDetail builds from the procedure's result. Null is
        /// returned only after an exception has been caught and emailed.
        /// </summary>
        public AchTransactionDetail GetTransactionDetail(int achId)
        {
            try
            {
                using (var query = _db.CreateQuery("SEFT_Get_ACHTransactionDetail", CommandType.StoredProcedure, null))
                {
                    query.AddParameter("ach_id ", achId, DbType.Int32, ParameterDirection.Input);
                    using (var reader = query.ExecuteReader())
                    {
                        return AchTransactionDetail.ReadAchTransactionDetail(reader);
                    }
                    
                }
            }
            catch (Exception exc)
            {
                SedonaEftExceptions.TryEmailError(exc);
            }

            return null;
        }


        /// <summary>
        /// Marks the given ach transaction as inactive.  The transaction is no longer shown in the dashboard.
        /// </summary>
        public bool SetInactiveFieldOnTransaction(int achId, bool isInactive)
        {
            // Returns true whenever the update runs without throwing, even if no row has that
            // ACH_Id. Database errors propagate to the caller.
            var inactive = isInactive ? "Y" : "N";

            using (var query = _db.CreateQuery("update AR_ACH set Inactive = @inactive where ACH_Id = @achId", CommandType.Text, null))
            {
                query.AddParameter("@inactive", inactive, DbType.String, ParameterDirection.Input);
                query.AddParameter("@achId", achId, DbType.Int32, ParameterDirection.Input);
                query.ExecuteVoid();
            }

            return true;
        }


        /// <summary>
        /// Update a transaction in the database with a settlement response code.
        /// </summary>
        /// <param name="transactionReference">Transaction reference to identify the record.</param>
        /// <param name="transactionStatus">New settlement status.</param>
        /// <param name="transactionMessage">Settlement message</param>
        /// <param name="settledDate">Transaction settlement date</param>
        /// <param name="transactionResponseCode">Sedona response code to distinguish which settlement response code was specified.</param>
        /// <returns>True on success, otherwise false</returns>
        public bool UpdateSettlementResponse(string transactionReference, TransactionStatus transactionStatus, DateTime? settledDate,
            string transactionMessage = "", string transactionResponseCode = "")
        {
            try
            {
                // A missing settlement date is replaced by the local DateTime.Now at the moment of
                // the call.
                var settleDateValue = settledDate ?? DateTime.Now;

                using (var query = _db.CreateQuery("SEFT_ACH_UpdateSettlementResponse", CommandType.StoredProcedure, null))
                {
                    query.AddParameter("trans_reference", transactionReference, DbType.String, ParameterDirection.Input);
                    // The status is sent as its enum member name in upper case, so a member named
                    // Settled would go as 'SETTLED'.
                    query.AddParameter("trans_status", transactionStatus.ToString().ToUpper(), DbType.String, ParameterDirection.Input);
                    query.AddParameter("trans_message", transactionMessage ?? "", DbType.String, ParameterDirection.Input);
                    query.AddParameter("settledDate", settleDateValue, DbType.DateTime, ParameterDirection.Input);
                    // A null response code becomes an empty string through the null-conditional
                    // chain; any other code is upper-cased.
                    query.AddParameter("responseCode", transactionResponseCode?.ToUpper() ?? "", DbType.String, ParameterDirection.Input);
                    query.ExecuteVoid();
                }

                // Success is reported once ExecuteVoid returns, whatever number of rows the
                // procedure touched.
                return true;
            }
            catch (Exception exc)
            {
                // Failures are emailed and reported as false instead of being thrown.
                SedonaEftExceptions.TryEmailError(exc);
                return false;
            }
        }


        /// <summary>
        /// Adds a new record to the AR_Ach table, inserting all columns.
        /// </summary>
        /// <param name="transaction">An ach transaction object</param>
        /// <returns>The primary key for the new record</returns>
        public int AddTransaction(AchTransaction transaction)
        {
            // -1 is the sentinel returned when the procedure gives back no id.
            int achId = -1;
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                using (var cmd = new SqlCommand("dbo.SEFT_ACH_ADD", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A timeout of 0 lets the command run without any time limit.
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@customer_number", transaction.CustomerNumber);
                    cmd.Parameters.AddWithValue("@description", transaction.Description);
                    cmd.Parameters.AddWithValue("@credit_card", transaction.IsCreditCard ? "Y" : "N");
                    cmd.Parameters.AddWithValue("@type_uaim", transaction.TypeUAIM);
                    // Non-numeric invoice numbers become 0: '10452' is sent as 10452, while '' or
                    // 'INV-7' is sent as 0.
                    int invoiceNum = int.TryParse(transaction.InvoiceNumber, out invoiceNum) ? invoiceNum : 0;
                    cmd.Parameters.AddWithValue("@invoice_number", invoiceNum);
                    cmd.Parameters.AddWithValue("@misc_account_code", transaction.MiscAccountCode);
                    cmd.Parameters.AddWithValue("@amount", transaction.InvoiceAmount);
                    cmd.Parameters.AddWithValue("@submitted", transaction.Submitted);
                    // AddWithValue with a C# null leaves the parameter without a value, so
                    // DBNull.Value is supplied explicitly to send SQL NULL.
                    if (transaction.SubmittedDate == null) cmd.Parameters.AddWithValue("@submit_date", DBNull.Value);
                    else cmd.Parameters.AddWithValue("@submit_date", transaction.SubmittedDate);
                    cmd.Parameters.AddWithValue("@batch_code", transaction.BatchCode);
                    cmd.Parameters.AddWithValue("@usercode", transaction.UserCode);
                    cmd.Parameters.AddWithValue("@ready_to_post", transaction.ReadyToPost);
                    cmd.Parameters.AddWithValue("@response_type", transaction.ResponseType);
                    cmd.Parameters.AddWithValue("@response_code", transaction.ResponseCode);
                    cmd.Parameters.AddWithValue("@posted", transaction.Posted);
                    cmd.Parameters.AddWithValue("@hold_date", transaction.HoldDate);
                    cmd.Parameters.AddWithValue("@category_code", transaction.CategoryCode);
                    cmd.Parameters.AddWithValue("@batch_or_live", transaction.BatchOrLive);
                    cmd.Parameters.AddWithValue("@authorization_code", transaction.AuthorizationCode);
                    // TransactionReference, not the TraceNumber property, is the value sent as
                    // @trace_number.
                    cmd.Parameters.AddWithValue("@trace_number", transaction.TransactionReference);
                    cmd.Parameters.AddWithValue("@bankname", transaction.BankName);
                    cmd.Parameters.AddWithValue("@bank_account", transaction.BankAccount);
                    cmd.Parameters.AddWithValue("@bank_account_name", transaction.BankAccountName);
                    cmd.Parameters.AddWithValue("@checking_or_savings", transaction.CheckingOrSavings);
                    cmd.Parameters.AddWithValue("@card_type", transaction.CardType);
                    cmd.Parameters.AddWithValue("@card_number", transaction.CardNumber);
                    cmd.Parameters.AddWithValue("@expiration_month", transaction.CreditCardExpirationMonth);
                    cmd.Parameters.AddWithValue("@expiration_year", transaction.CreditCardExpirationYear);
                    cmd.Parameters.AddWithValue("@name_on_card", transaction.NameOnCreditCard);
                    cmd.Parameters.AddWithValue("@security_code", transaction.SecurityCode);
                    cmd.Parameters.AddWithValue("@payment_method", transaction.PaymentMethodCode);
                    cmd.Parameters.AddWithValue("@customer_address", transaction.CustomerAddress);
                    cmd.Parameters.AddWithValue("@customer_postal", transaction.CustomerPostalCode);
                    cmd.Parameters.AddWithValue("@last_four", transaction.LastFourDigits);
                    cmd.Parameters.AddWithValue("@check_number", transaction.CheckNumber);
                    cmd.Parameters.AddWithValue("@ach_direct_token", transaction.AchToken);
                    cmd.Parameters.AddWithValue("@merchant_id", transaction.MerchantId);
                    // IsSale is converted to a flag through the ToYN extension, while IsCredit is
                    // already stored as a string and passed unchanged.
                    cmd.Parameters.AddWithValue("@is_sale", transaction.IsSale.ToYN());
                    cmd.Parameters.AddWithValue("@is_credit", transaction.IsCredit);
                    cmd.Parameters.AddWithValue("@transStatus", transaction.TransStatus.ToUpper());
                    cmd.Parameters.AddWithValue("@jobNumber", transaction.JobNumber);
                    cmd.Parameters.AddWithValue("@procurement_code", transaction.ProcurementCode);
                    // The new primary key comes back through this output parameter, which is read
                    // after ExecuteNonQuery.
                    cmd.Parameters.Add("@ach_id", SqlDbType.Int).Direction = ParameterDirection.Output;

                    // The connection is opened only after every parameter is set. The using blocks
                    // close it even when ExecuteNonQuery throws, and exceptions are not caught
                    // here.
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    if (cmd.Parameters["@ach_id"].Value != null)
                    {
                        // DBNull means the procedure produced no id, which keeps the -1 sentinel.
                        achId = cmd.Parameters["@ach_id"].Value == System.DBNull.Value ? -1 : (int)cmd.Parameters["@ach_id"].Value;
                    }
                }
            } // Dispose connection and command

            // Runs only after a successful insert and only when the handler holds a user code,
            // after the connection has already been disposed.
            if (achId != -1 && _UserCode != null) LogEdit(transaction, EditType.Add, achId);

            return achId;
        }
        

        /// <summary>
        /// Update a record in the AR_ACH table, updating all columns.
        /// </summary>
        /// <param name="transaction">An ach transaction object</param>
        public void UpdateTransaction(AchTransaction transaction)
        {
            // Overwrites the row identified by AchId with every mapped property. No edit log is
            // written and nothing is returned, so failures show up only as exceptions.
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                using (var cmd = new SqlCommand("dbo.ACH_Upd", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    // Unlike AddTransaction, this sends the void, AVS and second-response fields.
                    // It does not send the invoice number, sale and credit flags or transaction
                    // status.
                    cmd.Parameters.AddWithValue("@ach_id", transaction.AchId);
                    cmd.Parameters.AddWithValue("@customer_number", transaction.CustomerNumber);
                    cmd.Parameters.AddWithValue("@description", transaction.Description);
                    cmd.Parameters.AddWithValue("@credit_card", transaction.IsCreditCard ? "Y" : "N");
                    cmd.Parameters.AddWithValue("@type_uaim", transaction.TypeUAIM);
                    cmd.Parameters.AddWithValue("@misc_account_code", transaction.MiscAccountCode);
                    cmd.Parameters.AddWithValue("@amount", transaction.InvoiceAmount);
                    cmd.Parameters.AddWithValue("@submitted", transaction.Submitted);
                    if (transaction.SubmittedDate == null) cmd.Parameters.AddWithValue("@submit_date", DBNull.Value);
                    else cmd.Parameters.AddWithValue("@submit_date", transaction.SubmittedDate);
                    cmd.Parameters.AddWithValue("@batch_code", transaction.BatchCode);
                    cmd.Parameters.AddWithValue("@usercode", transaction.UserCode);
                    cmd.Parameters.AddWithValue("@ready_to_post", transaction.ReadyToPost);
                    cmd.Parameters.AddWithValue("@response_type", transaction.ResponseType);
                    cmd.Parameters.AddWithValue("@response_code", transaction.ResponseCode);
                    cmd.Parameters.AddWithValue("@posted", transaction.Posted);
                    cmd.Parameters.AddWithValue("@hold_date", transaction.HoldDate);
                    cmd.Parameters.AddWithValue("@category_code", transaction.CategoryCode);
                    cmd.Parameters.AddWithValue("@batch_or_live", transaction.BatchOrLive);
                    cmd.Parameters.AddWithValue("@authorization_code", transaction.AuthorizationCode);
                    cmd.Parameters.AddWithValue("@trace_number", transaction.TransactionReference);
                    cmd.Parameters.AddWithValue("@bankname", transaction.BankName);
                    cmd.Parameters.AddWithValue("@bank_account", transaction.BankAccount);
                    cmd.Parameters.AddWithValue("@bank_account_name", transaction.BankAccountName);
                    cmd.Parameters.AddWithValue("@checking_or_savings", transaction.CheckingOrSavings);
                    cmd.Parameters.AddWithValue("@card_type", transaction.CardType);
                    cmd.Parameters.AddWithValue("@card_number", transaction.CardNumber);
                    cmd.Parameters.AddWithValue("@expiration_month", transaction.CreditCardExpirationMonth);
                    cmd.Parameters.AddWithValue("@expiration_year", transaction.CreditCardExpirationYear);
                    cmd.Parameters.AddWithValue("@name_on_card", transaction.NameOnCreditCard);
                    cmd.Parameters.AddWithValue("@security_code", transaction.SecurityCode);
                    cmd.Parameters.AddWithValue("@payment_method", transaction.PaymentMethodCode);
                    cmd.Parameters.AddWithValue("@customer_address", transaction.CustomerAddress);
                    cmd.Parameters.AddWithValue("@customer_postal", transaction.CustomerPostalCode);
                    cmd.Parameters.AddWithValue("@voided", transaction.Voided);
                    cmd.Parameters.AddWithValue("@void_message", transaction.VoidReason);
                    cmd.Parameters.AddWithValue("@last_four", transaction.LastFourDigits);
                    cmd.Parameters.AddWithValue("@check_number", transaction.CheckNumber);
                    cmd.Parameters.AddWithValue("@avs_response", transaction.AvsResponse);
                    cmd.Parameters.AddWithValue("@second_code", transaction.SecondCode);
                    cmd.Parameters.AddWithValue("@second_type", transaction.SecondType);
                    // SecondDate gets the same explicit DBNull handling as SubmittedDate so that a
                    // null reaches the procedure as SQL NULL.
                    if (transaction.SecondDate == null) cmd.Parameters.AddWithValue("@second_date", DBNull.Value);
                    else cmd.Parameters.AddWithValue("@second_date", transaction.SecondDate);
                    cmd.Parameters.AddWithValue("@ach_direct_token", transaction.AchToken);
                    cmd.Parameters.AddWithValue("@merchantId", transaction.MerchantId);
                    cmd.Parameters.AddWithValue("@jobNumber", transaction.JobNumber);
                    cmd.Parameters.AddWithValue("@procurement_code", transaction.ProcurementCode);

                    connection.Open();
                    cmd.ExecuteNonQuery();
                }
            } // Dispose connection and command
        }

        /// <summary>
        /// Adds a new record to the AR_Ach_Invoice table.
        /// </summary>
        /// <param name="achId">A valid ach id.  Used to join with the AR_ACH table.</param>
        /// <param name="invoiceNumber">Invoice number</param>
        /// <param name="invoiceAmount">Invoice amount</param>
        /// <returns>The primary key for the new ach invoice.</returns>
        public int AddAchInvoice(int achId, int invoiceNumber, decimal invoiceAmount)
        {
            // Returns the new AR_Ach_Invoice id from the output parameter, or -1 when it comes
            // back null or DBNull. Database errors propagate to the caller.
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                using (var cmd = new SqlCommand("dbo.ACH_Invoice_Add", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@invoice_number", invoiceNumber);
                    cmd.Parameters.AddWithValue("@amount", invoiceAmount);
                    cmd.Parameters.Add("@ach_invoice_id", SqlDbType.Int).Direction = ParameterDirection.Output;

                    connection.Open();
                    cmd.ExecuteNonQuery();
                    if (cmd.Parameters["@ach_invoice_id"].Value != null)
                    {
                        return cmd.Parameters["@ach_invoice_id"].Value == System.DBNull.Value ? -1
                                        : (int)cmd.Parameters["@ach_invoice_id"].Value;
                    }
                }
            } // Dispose connection and command

            return -1;
        }

        /// <summary>
        /// Update a record in the AR_Ach_Invoice table.
        /// </summary>
        /// <param name="achInvoiceId">A valid ach invoice id.</param>
        /// <param name="achId">Ach id</param>
        /// <param name="invoiceNumber">Invoice number</param>
        /// <param name="invoiceAmount">Invoice amount</param>
        public void UpdateAchInvoice(int achInvoiceId, int achId, int invoiceNumber, decimal invoiceAmount, int depositCheckDetailId)
        {
            // Rewrites one invoice link, including the deposit check detail id that AddAchInvoice
            // never sets. Errors propagate and nothing is returned.
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                using (var cmd = new SqlCommand("dbo.ACH_Invoice_Upd", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_invoice_id", achInvoiceId);
                    cmd.Parameters.AddWithValue("@ach_id", achId);
                    cmd.Parameters.AddWithValue("@invoice_number", invoiceNumber);
                    cmd.Parameters.AddWithValue("@amount", invoiceAmount);
                    cmd.Parameters.AddWithValue("@deposit_check_detail_id", depositCheckDetailId);

                    connection.Open();
                    cmd.ExecuteNonQuery();
                }
            } // Dispose connection and command
        }

        /// <summary>
        /// Delete a record in the AR_Ach_Invoice table.
        /// </summary>
        /// <param name="achInvoiceId">A valid ach invoice id.</param>
        public void DeleteAchInvoice(int achInvoiceId)
        {
            // Removes the invoice link by its own id only. Errors propagate, and a missing id is
            // not reported back.
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                using (var cmd = new SqlCommand("dbo.ACH_Invoice_Del", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@ach_invoice_id", achInvoiceId);

                    connection.Open();
                    cmd.ExecuteNonQuery();
                }
            } // Dispose connection and command
        }

        /// <summary>
        /// Returns a list of AR_Ach_Invoice records that match the given achId.
        /// </summary>
        public IList<AchInvoice> GetAchInvoices(int achId)
        {
            // Has no catch, so errors propagate. The list is whatever ReadAchInvoices builds, and
            // it is read fully before the query is disposed.
            IList<AchInvoice> achInvoices;
            using (var query = _db.CreateQuery("SEFT_Get_ACH_Invoices", CommandType.StoredProcedure, null))
            {
                query.AddParameter("ach_id ", achId, DbType.Int32, ParameterDirection.Input);
                using (var reader = query.ExecuteReader())
                {
                    achInvoices = AchInvoice.ReadAchInvoices(reader);
                }
            } // Dispose query

            return achInvoices;
        }



        /// <summary>
        /// Writes an edit log record containing information about the specific edit or deletion.
        /// </summary>
        private void LogEdit(AchTransaction info, EditType editType, int newAchId = 0)
        {
            // desc stays null for any EditType other than Add, Delete and Update.
            string desc = null;
            switch (editType)
            {
                case EditType.Add:
                    // Amount 125.50 with new id 4812 gives 'New EFT Transaction 125.50. (ACH Id
                    // 4812)'. The amount uses the current culture's default decimal formatting.
                    desc = $"New EFT Transaction {info.InvoiceAmount}. (ACH Id {newAchId})";
                    break;
                case EditType.Delete:
                    desc = $"Deleted EFT Transaction. (ACH Id {info.AchId})";
                    break;
                case EditType.Update:
                    desc = $"Updated EFT Transaction {info.InvoiceAmount}. (ACH Id {info.AchId})";
                    break;
            }

            // The entry is filed against AR_Customer and keyed by customer number, not by AR_ACH;
            // the ACH id appears only inside the description text.
            EditLog.Add(_db.ConnectionString, _UserCode ?? EditLog.DefaultUser, "AR_Customer", editType, "Customer_Number", info.CustomerNumber, desc, null);
        }

        /// <summary>
        /// Returns true if the settlement date is prior to the second date on the SEDONA transaction.
        /// </summary>
        public bool IsPriorSettledTransaction(TransactionResult settlement, AchTransaction sedonaTransaction)
        {
            // If the settlement date is prior to the second activity date on the sedona transaction then we need to create another
            // transaction instead of modifying the existing one.
            return DateTime.Compare(settlement.ResultDate.ToDateTime(), sedonaTransaction.SecondDate.Value) < 0;
        }



        /// <summary>
        /// Returns false only when the log query runs and finds no row for this id and type.
        /// Invalid input and query errors both return true with errorMsg set, so a caller that
        /// skips already processed updates skips these as well.
        /// </summary>
        public bool AlreadyProcessed(char processType, string transactionUpdateId, out string errorMsg)
        {
            // 'S' and 'F' are the only accepted process types; any other character is rejected
            // before the database is queried.
            if (processType != 'S' && processType != 'F')
            {
                errorMsg = "Process type is invalid.";
                return true;
            }

            if (string.IsNullOrWhiteSpace(transactionUpdateId))
            {
                errorMsg = "Transaction update Id is blank.";
                return true;
            }

            errorMsg = null;
            try
            {
                using (var qry = _db.CreateQuery("select top 1 1 from AR_ACH_Update_Log where Trans_Update_Id = @id and Process_Type = @type", CommandType.Text, null))
                {
                    // Parameter sizes are up to 50 characters for the update id and one fixed
                    // character for the process type.
                    qry.AddParameter("id", transactionUpdateId, DbType.String, ParameterDirection.Input, 50);
                    qry.AddParameter("type", processType, DbType.StringFixedLength, ParameterDirection.Input, 1);
                    // select top 1 1 yields 1 when a matching row exists. With no row the result
                    // is null, so the comparison is false.
                    return (int?)qry.ExecuteScalar()?.Result == 1;   
                }
            }
            catch (Exception e)
            {
                errorMsg = ServiceLogHelper.BuildExceptionInfo(e);
            }

            return true;
        }


        /// <summary>
        /// Finds the earliest Submit_Date among APPROVED rows submitted within the last maxDays
        /// days, measured from the database server's clock. For example, maxDays 30 keeps rows
        /// submitted from 30 days before the server's current time onward. Null is returned
        /// whenever the query throws.
        /// </summary>
        public DateTime? OldestApproved(int maxDays)
        {
            var qryText = "select min(Submit_Date) from AR_ACH " +
                           $"where Trans_Status = 'APPROVED' and Submit_Date >= dateadd(dd, -{maxDays}, getdate())";
            try
            {
                using (var qry = _db.CreateQuery(qryText, CommandType.Text, null))
                {
                    return (DateTime?)qry.ExecuteScalar()?.Result;
                }
            }
            catch (Exception)
            {
                // Table may not exist
            }

            return null;
        }


        /// <summary>
        /// Validation failures return false with a message and make no database call.
        /// </summary>
        public bool AddAchUpdateLog(string transReference, string transUpdateId, char processType, DateTime processDate, 
            TransactionStatus existingStatus, TransactionStatus newStatus, string transUpdateDetails, out string errorMsg)
        {
            if (string.IsNullOrWhiteSpace(transReference))
            {
                errorMsg = "Transaction reference is blank.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(transUpdateId))
            {
                errorMsg = "Transaction update Id is blank.";
                return false;
            }

            errorMsg = null;
            try
            {
                using (var connection = new SqlConnection(_db.ConnectionString))
                {
                    using (var cmd = new SqlCommand("dbo.ACH_Update_Log_Add", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The timeout here is 60 seconds, unlike the unlimited timeout of the
                        // insert and update methods.
                        cmd.CommandTimeout = 60;
                        cmd.Parameters.AddWithValue("@Trans_Reference", transReference);
                        cmd.Parameters.AddWithValue("@Trans_Update_Id", transUpdateId);
                        // The process type character is sent as a one-character string, the same
                        // value AlreadyProcessed later compares against Process_Type.
                        cmd.Parameters.AddWithValue("@Process_Type", processType.ToString());
                        cmd.Parameters.AddWithValue("@Process_Date", processDate);
                        // Statuses go as plain enum names, without the upper-casing that
                        // UpdateSettlementResponse applies.
                        cmd.Parameters.AddWithValue("@Existing_Status", existingStatus.ToString());
                        cmd.Parameters.AddWithValue("@New_Status", newStatus.ToString());
                        cmd.Parameters.AddWithValue("@Trans_Update_Details", transUpdateDetails);

                        connection.Open();
                        // Success means exactly one affected row. If the procedure reports a
                        // different count, or ExecuteNonQuery returns -1 because NOCOUNT is on,
                        // the result is false with errorMsg still null.
                        return cmd.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch(Exception e)
            {
                // The method name is prefixed to the exception details so the message shows where
                // it came from.
                errorMsg = "AddAchUpdateLog: " + ServiceLogHelper.BuildExceptionInfo(e);
            }

            return false;
        }
    }
}

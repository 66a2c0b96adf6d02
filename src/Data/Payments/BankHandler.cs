/*
 * Reads and writes customer bank accounts and bank master records in SQL Server, mostly through
 * stored procedures. Each method opens its own connection, runs one command and disposes both
 * before returning, so no connection or transaction is shared between calls. Add, Update and the
 * object overload of Delete write an entry through LogEdit once the database call has finished.
 * Fetch and the id overload of Delete go through Refresh, and VerifyBank falls back to
 * RegisterBank when IsBankOnFile finds no match.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Data.Payments
{
    /// <summary>
    /// Holds only a connection string and an optional user name, so one instance can serve any
    /// number of calls made one after another.
    /// </summary>
    public class BankHandler : IDataHandler<BankPaymentInfo>
    {
        private readonly string _connectionString;
        /// <summary>
        /// This can be null; LogEdit then substitutes EditLog.DefaultUser when it writes the edit
        /// log entry.
        /// </summary>
        private readonly string _SedonaUser;

        public BankHandler(string connectionString, string sedonaUser = null)
        {
            _connectionString = connectionString;
            _SedonaUser = sedonaUser;
        }

        /// <summary>
        /// Fetches all the banks for a customer that have a valid ach direct token
        /// </summary>
        public IList<BankPaymentInfo> GetCustomerBanks(string customerNumber)
        {
            var banks = new List<BankPaymentInfo>();

            using (var conn = new SqlConnection(_connectionString))
            {
                using (var cmd = new SqlCommand("dbo.Customer_Banks_Get", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A timeout of zero lets ADO.NET wait on the procedure indefinitely instead of
                    // failing after the default period.
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@Customer_Number", customerNumber);
                    conn.Open();
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Columns are read by position, so the procedure's column order must
                            // match these indexes. Column 1 is never read, and CustomerNumber
                            // comes from the argument. The account type maps "C" to Checking and
                            // every other value to Savings, so "S" and "X" both become Savings.
                            // Unlike Refresh, this path never yields Unknown and leaves
                            // IsCommercial unset.
                            BankPaymentInfo bank = new BankPaymentInfo
                                                       {
                                                           Id = r.GetInt32(0),
                                                           CustomerNumber = customerNumber,
                                                           BankCode = r.GetString(2),
                                                           EncryptedNumber = r.GetString(3),
                                                           PrenoteRequired = r.GetYN(4),
                                                           PrenoteDone = r.GetYN(5),
                                                           AccountType = r.GetString(6) == "C" ? BankAccountType.Checking : BankAccountType.Savings, 
                                                           PaymentMethod = r.GetString(7),
                                                           AccountName = r.GetString(8),
                                                           UseForAutoProcess = r.GetYN(9),
                                                           AutoProcessDay = r.GetInt32(10),
                                                           LastFourDigits = r.GetString(11),
                                                           Scanned = r.GetYN(12),
                                                           Token = r.GetString(13),
                                                           UseForNonRecurAuto = r.GetYN(14),
                                                           MaxNonRecurAmount = r.GetDouble(15), 
                                                           DaysPastInvoiceToHold = r.GetInt32(16),
                                                           CustomerBillId = r.GetInt32(17)
                                                       };
                            // Rows without a token are read but dropped. A customer whose only
                            // accounts lack tokens gets an empty list, never null.
                            if (!bank.Token.IsNullOrEmpty())
                            {
                                banks.Add(bank);
                            }
                        }
                    }
                }
            }

            return banks;
        }

        public BankPaymentInfo Fetch(int id)
        {
            // Only Id is set before the load. If id is zero or negative, or no row matches, the
            // caller gets back this object with every other property at its default.
            var info = new BankPaymentInfo {Id = id};
            Refresh(info);
            return info;
        }

        public void Refresh(BankPaymentInfo item)
        {
            // A non-positive id means the record has not been saved, so no query is sent and the
            // item is left as it was.
            if (item.Id <= 0)
            {
                return;
            }

            using (var conn = new SqlConnection(_connectionString))
            {
                using (var cmd = new SqlCommand("dbo.Customer_Bank_Refresh", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@Customer_Bank_Id", item.Id);
                    conn.Open();
                    // An error while reading reaches the caller, so a failed refresh never passes
                    // for a load.
                    try
                    {
                        // SingleRow tells the provider that at most one row is wanted. Only the
                        // first row returned would be read.
                        using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            // When no row comes back, the item keeps whatever values it already
                            // held and no error is raised.
                            if (reader.Read())
                            {
                                item.CustomerNumber = reader.GetString(0);
                                item.BankCode = reader.GetString(1);
                                item.EncryptedNumber = reader.GetString(3);
                                item.PrenoteRequired = reader.GetYN(4);
                                item.PrenoteDone = reader.GetYN(5);
                                // This mapping has three outcomes: "C" gives Checking, "S" gives
                                // Savings, and any other code, such as "X", gives Unknown.
                                item.AccountType = reader.GetString(6) == "C"
                                                       ? BankAccountType.Checking
                                                       : reader.GetString(6) == "S"
                                                             ? BankAccountType.Savings
                                                             : BankAccountType.Unknown;
                                item.PaymentMethod = reader.GetString(7);
                                item.AccountName = reader.GetString(8);
                                item.UseForAutoProcess = reader.GetYN(9);
                                item.AutoProcessDay = reader.GetInt32(10);
                                item.LastFourDigits = reader.GetString(11);
                                item.Scanned = reader.GetYN(12);
                                item.Token = reader.GetString(13);
                                item.UseForNonRecurAuto = reader.GetYN(14);
                                item.MaxNonRecurAmount = reader.GetDouble(15);
                                item.DaysPastInvoiceToHold = reader.GetInt32(16);
                                item.CustomerBillId = reader.GetInt32(17);
                                // Only this path fills IsCommercial. It is true just for "Y", and
                                // any other value, "y" included, gives false.
                                item.IsCommercial = reader.GetString(18) == "Y";
                            }
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The new key comes back through an output parameter and is written into item.Id, so the
        /// caller's object and the return value agree.
        /// </summary>
        public int Add(BankPaymentInfo item)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                using (var cmd = new SqlCommand("dbo.Customer_Bank_Add", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@Customer_Number", item.CustomerNumber);
                    cmd.Parameters.AddWithValue("@Bank_Code", item.BankCode);
                    // An empty account number is always stored; the account is kept as a token
                    // plus EncryptedNumber and LastFourDigits.
                    cmd.Parameters.AddWithValue("@account_number", "");
                    cmd.Parameters.AddWithValue("@prenote_required", item.PrenoteRequired.ToYN());
                    cmd.Parameters.AddWithValue("@prenote_done", item.PrenoteDone.ToYN());
                    cmd.Parameters.AddWithValue("@checking_or_savings", item.SavingsOrChecking);
                    cmd.Parameters.AddWithValue("@payment_method", item.PaymentMethod);
                    cmd.Parameters.AddWithValue("@bank_account_name", item.AccountName);
                    cmd.Parameters.AddWithValue("@auto_process", item.UseForAutoProcess.ToYN());
                    cmd.Parameters.AddWithValue("@auto_day", item.AutoProcessDay);
                    cmd.Parameters.AddWithValue("@last_four", item.LastFourDigits);
                    cmd.Parameters.AddWithValue("@scanned", item.Scanned.ToYN());
                    cmd.Parameters.AddWithValue("@ach_direct_token", item.Token);
                    cmd.Parameters.AddWithValue("@UsedForNonRecurAuto", item.UseForNonRecurAuto.ToYN());
                    cmd.Parameters.AddWithValue("@MaxNonRecurAmount",item.MaxNonRecurAmount);
                    cmd.Parameters.AddWithValue("@days_past_invoice_to_hold", item.DaysPastInvoiceToHold);
                    cmd.Parameters.AddWithValue("@customer_bill_id", item.CustomerBillId);
                    cmd.Parameters.Add("@customer_bank_id", SqlDbType.Int).Direction = ParameterDirection.Output;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    // The output value is cast straight to int. A database null here would throw
                    // before the edit is logged.
                    item.Id = (int)cmd.Parameters["@customer_bank_id"].Value;
                }
            }
            // Logging happens after the connection is disposed and only if the insert succeeded.
            // An exception from the procedure skips the log entry.
            LogEdit(item, EditType.Add);
            return item.Id;
        }

        /// <summary>
        /// Sends every editable field, so a property the caller left at its default overwrites the
        /// stored value.
        /// </summary>
        public void Update(BankPaymentInfo item)
        {
            // Unsaved items (id zero or less) are ignored silently, with no database call and no
            // log entry.
            if (item.Id <= 0)
            {
                return;
            }

            using (var conn = new SqlConnection(_connectionString))
            {
                using (var cmd = new SqlCommand("dbo.Customer_Bank_Upd", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@customer_bank_id", item.Id);
                    cmd.Parameters.AddWithValue("@Customer_Number", item.CustomerNumber);
                    cmd.Parameters.AddWithValue("@Bank_Code", item.BankCode);
                    cmd.Parameters.AddWithValue("@account_number", "");
                    cmd.Parameters.AddWithValue("@prenote_required", item.PrenoteRequired.ToYN());
                    cmd.Parameters.AddWithValue("@prenote_done", item.PrenoteDone.ToYN());
                    cmd.Parameters.AddWithValue("@checking_or_savings", item.SavingsOrChecking);
                    cmd.Parameters.AddWithValue("@payment_method", item.PaymentMethod);
                    cmd.Parameters.AddWithValue("@bank_account_name", item.AccountName);
                    cmd.Parameters.AddWithValue("@auto_process", item.UseForAutoProcess.ToYN());
                    cmd.Parameters.AddWithValue("@auto_day", item.AutoProcessDay);
                    cmd.Parameters.AddWithValue("@last_four", item.LastFourDigits);
                    cmd.Parameters.AddWithValue("@ach_direct_token", item.Token);
                    cmd.Parameters.AddWithValue("@UsedForNonRecurAuto", item.UseForNonRecurAuto.ToYN());
                    cmd.Parameters.AddWithValue("@MaxNonRecurAmount", item.MaxNonRecurAmount);
                    cmd.Parameters.AddWithValue("@days_past_invoice_to_hold", item.DaysPastInvoiceToHold);
                    cmd.Parameters.AddWithValue("@customer_bill_id", item.CustomerBillId);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            // Reached only after the procedure completes without throwing, so a failed update is
            // never logged.
            LogEdit(item, EditType.Update);
        }

        /// <summary>
        /// Replaces the stored token with inline SQL rather than a procedure and writes no edit log
        /// entry. No timeout is set, so the provider's default applies here.
        /// </summary>
        public void UpdateToken(int bankAccountId, string token)
        {
            // A null or empty token returns early, so an existing token can never be blanked
            // through this method.
            if (token.IsNullOrEmpty())
            {
                return;
            }

            using (var conn = new SqlConnection(_connectionString))
            {
                // Writing the token also empties Account_Number in the same statement, so the row
                // holds the token rather than a raw number.
                using (var cmd =
                    new SqlCommand(
                        "update AR_Customer_Bank set ACH_Direct_Token = @token, Account_Number = '' where Customer_Bank_Id = @id",
                        conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@token", token);
                    cmd.Parameters.AddWithValue("@id", bankAccountId);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void Delete(BankPaymentInfo info)
        {
            // Items with no positive id are skipped entirely: nothing is deleted, logged or
            // cleared.
            if (info.Id > 0)
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    using (var cmd = new SqlCommand("dbo.Customer_Bank_Del", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandTimeout = 0;
                        cmd.Parameters.AddWithValue("@customer_bank_id", info.Id);
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
                // The log is written before Clear so it can still read CustomerNumber and
                // AccountType from the item.
                LogEdit(info, EditType.Delete);
                info.Clear();
            }
        }

        public void Delete(int bankId)
        {
            if (bankId <= 0)
            {
                return;
            }
            // The account is loaded first so Delete(BankPaymentInfo) has an id to remove and a
            // customer number for the log. If the load fails, its error reaches the caller and
            // nothing is deleted.
            var info = Fetch(bankId);
            Delete(info);
        }

        /// <summary>
        /// Determines if a bank already exists in the database
        /// </summary>
        public bool IsBankOnFile(string bankCode)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                // Matches bank master records by exact code, not customer accounts.
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.AR_Bank WHERE [Code] = @bank_code", conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@bank_code", bankCode);
                    conn.Open();
                    // Only a count of exactly one counts as on file. A count of zero, or a count
                    // of two, returns false.
                    return (int)(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
        }

        /// <summary>
        /// Determines if a bank exists in the database.  If the bank does not exist, then it will be added.
        /// </summary>
        public bool VerifyBank(string bankCode)
        {
            // The || short-circuits, so RegisterBank runs only when IsBankOnFile returned false. A
            // bank already on file is never inserted again.
            return IsBankOnFile(bankCode) || RegisterBank(bankCode);
        }

        /// <summary>
        /// The single routing number supplies the bank code, description, routing number and
        /// account code of the new record.
        /// </summary>
        internal bool RegisterBank(string routingNumber)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                using (var cmd = new SqlCommand("dbo.Bank_Add", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@bank_code", routingNumber);
                    cmd.Parameters.AddWithValue("@description", routingNumber);
                    cmd.Parameters.AddWithValue("@routing_number", routingNumber);
                    cmd.Parameters.AddWithValue("@account_code", routingNumber);
                    cmd.Parameters.AddWithValue("@next_check", 0);
                    cmd.Parameters.AddWithValue("@customerbank", "Y");
                    cmd.Parameters.AddWithValue("@check_form", "");
                    cmd.Parameters.AddWithValue("@base_currency", "Base");
                    cmd.Parameters.Add("@Bank_Id", SqlDbType.Int).Direction = ParameterDirection.Output;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    // Success is judged by the new id. An id of 5 returns true, while an id of 1
                    // or less returns false even if a row was inserted.
                    return (int) cmd.Parameters["@Bank_Id"].Value > 1;
                }
            }
        }

        /// <summary>
        /// Builds a short description for the edit type and records it against the AR_Customer
        /// entry keyed by the item's customer number.
        /// </summary>
        private void LogEdit(BankPaymentInfo info, EditType editType)
        {
            string desc = null;
            switch (editType)
            {
                    case EditType.Add:
                        desc = "Added Bank Account " + info.AccountType.ToString() + " - " + info.LastFourDigits;
                        break;
                    case EditType.Delete:
                        // The delete text leaves out the last four digits, unlike the add and
                        // update texts. A Checking account, for example, is logged as "Deleted
                        // Bank Account Checking".
                        desc = "Deleted Bank Account " + info.AccountType.ToString();
                        break;
                    case EditType.Update:
                        desc = "Updated Bank Account " + info.AccountType.ToString() + " - " + info.LastFourDigits;
                        break;
            }
            // Any edit type not handled above leaves desc null, and that null is passed to
            // EditLog.Add as is.
            EditLog.Add(_connectionString, _SedonaUser ?? EditLog.DefaultUser, "AR_Customer", editType, "Customer_Number", info.CustomerNumber, desc, string.Empty, null, null, null);
        }
    }
}

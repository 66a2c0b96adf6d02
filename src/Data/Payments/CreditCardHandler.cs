/*
 * Reads and writes stored customer payment cards in SQL Server, mapping rows to CreditCardInfo and
 * recording each add, update and delete in the edit log. Reads go through stored procedures or an
 * inline join keyed by card token; FindCardByToken maps the rows ReaderByToken returns through the
 * record-based Refresh, whose column positions must match that query's select list. Writes
 * normalize the card type and send empty strings for the card number and security code. The
 * account-updater path, Update(UpdatedCardInfo), finds cards by token and saves each through the
 * protected Update with its service flag set, which changes the log text and also writes to
 * SEFTLogger. Each call opens and closes its own connection, so the only shared state is the
 * connection string and the optional user name.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Extensions;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.Processors.Logging;

namespace PaymentProcessing.Data.Payments
{
    public class CreditCardHandler : IDataHandler<CreditCardInfo>
    {
        private readonly string _connectionString;
        /// <summary>
        /// User name recorded with each edit-log entry; when it is null, EditLog.DefaultUser is
        /// used instead.
        /// </summary>
        private readonly string _QualelixUser;

        public CreditCardHandler(string connectionString, string qualelixUser = null)
        {
            _connectionString = connectionString;
            _QualelixUser = qualelixUser;
        }

        /// <summary>
        /// Returns the customer's cards from dbo.Customer_CCs_Get, read by column position from 0
        /// to 20. Column 1 is not read, because CustomerNumber is taken from the argument. Rows
        /// whose token is null or empty are left out, so a customer whose cards have no token gets
        /// an empty list.
        /// </summary>
        public IList<CreditCardInfo> GetCustomerCards(string customerNumber)
        {
            IList<CreditCardInfo> list = new List<CreditCardInfo>();

            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.Customer_CCs_Get", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // A timeout of 0 lets the command run with no time limit.
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@Customer_Number", customerNumber);

                cn.Open();
                using (var dr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                {
                    while (dr.Read())
                    {
                        CreditCardInfo item = new CreditCardInfo
                        {
                            Id = dr.GetInt32(0),	        CustomerNumber = customerNumber,
                            CardType = dr.GetString(2),		EncryptedNumber = dr.GetString(3),
                            ExpirationMonth = dr.GetString(4),	ExpirationYear = dr.GetString(5),
                            AccountName = dr.GetString(6),	PaymentMethod = dr.GetString(7),
                            Address = dr.GetString(8),		PostalCode = dr.GetString(9),
                            SecurityCode = dr.GetString(10),	UseForAutoProcess = dr.GetYN(11),
                            AutoProcessDay = dr.GetInt32(12),	LastFourDigits = dr.GetString(13),
                            Token = dr.GetString(14),		UseForNonRecurAuto = dr.GetYN(15),
                            MaxNonRecurAmount = dr.GetDouble(16), DaysPastInvoiceToHold = dr.GetInt32(17),
                            CustomerBillId = dr.GetInt32(18),	ProcurementCode = dr.GetString(19),
                            BitOptions = dr.GetInt32(20)
                        };
                        if (!item.Token.IsNullOrEmpty()) list.Add(item);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns an open reader over the token query, and the caller owns it: disposing the
        /// reader is what closes the connection. Column order here is the contract for
        /// Refresh(IDataRecord, CreditCardInfo).
        /// </summary>
        public IDataReader ReaderByToken(string token)
        {
            var cn = new SqlConnection(_connectionString);
            try
            {
                using (var cmd = new SqlCommand(
                "SELECT cc.Customer_CC_Id, cu.Customer_Number, cc.Card_Type, cc.Card_Number, cc.Expiration_Month, cc.Expiration_Year, cc.Account_Name,\n" +
                "pm.Payment_Method_Code, cc.Customer_Address, cc.Customer_PostalCode, cc.Security_Code, cc.UsedForAutoProcess, cc.Auto_Process_Day,\n" +
                "cc.Last_Four_Digits, cc.ACH_Direct_Token, UsedForNonRecurAuto = ISNULL(cc.UsedForNonRecurAuto,'N'), MaxNonRecurAmount = ISNULL(cc.MaxNonRecurAmount,0),\n" +
                "Days_Past_Invoice_To_Hold, cc.Customer_Bill_Id, Merchant_Id, cc.Customer_Id, Procurement_Code = ISNULL(cc.Procurement_Code, ''), Bit_Options = IsNULL(cc.Bit_Options, 0) \n" +
                "FROM dbo.AR_Customer_CC cc\n" +
                "INNER JOIN AR_Customer cu ON cc.Customer_Id = cu.Customer_Id\n" +
                "INNER JOIN dbo.AR_Payment_Method pm ON cc.Payment_Method_Id = pm.Payment_Method_Id\n" +
                "WHERE cc.ACH_Direct_Token = @token", cn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@token", token);

                    cn.Open();
                    // CloseConnection ties the connection's lifetime to the reader. Clearing cn
                    // hands it over, so the finally block does not dispose a connection the
                    // returned reader still needs.
                    var r = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    cn = null;
                    return r;
                }
            }
            finally
            {
                // cn is still set here only when the open or ExecuteReader threw, so the
                // connection is disposed instead of being left open.
                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }

        /// <summary>
        /// Can return several cards, because nothing in the query limits a token to one row. An
        /// unknown token gives an empty list.
        /// </summary>
        public IList<CreditCardInfo> FindCardByToken(string token)
        {
            IList<CreditCardInfo> list = new List<CreditCardInfo>();
            using (var dr = ReaderByToken(token))
            {
                while (dr.Read())
                {
                    CreditCardInfo card = new CreditCardInfo();
                    Refresh(dr, card);
                    list.Add(card);
                }
            }
            return list;
        }

        /// <summary>
        /// Loads a card by Id through Refresh(CreditCardInfo). If no row is found, or the id is not
        /// positive, the returned item has only Id set.
        /// </summary>
        public CreditCardInfo Fetch(int id)
        {
            CreditCardInfo item = new CreditCardInfo();
            item.Id = id;

            Refresh(item);

            return item;
        }

        /// <summary>
        /// Maps a row of the ReaderByToken query. Positions 19 and 20 (Merchant_Id and Customer_Id)
        /// are skipped, so ProcurementCode and BitOptions come from 21 and 22. Any column added to
        /// or moved in that query must be mirrored here.
        /// </summary>
        protected void Refresh(IDataRecord record, CreditCardInfo item)
        {
            item.Id = record.GetInt32(0);
            item.CustomerNumber = record.GetString(1);
            item.CardType = record.GetString(2);
            item.EncryptedNumber = record.GetString(3);
            item.ExpirationMonth = record.GetString(4);
            item.ExpirationYear = record.GetString(5);
            item.AccountName = record.GetString(6);
            item.PaymentMethod = record.GetString(7);
            item.Address = record.GetString(8);
            item.PostalCode = record.GetString(9);
            item.SecurityCode = record.GetString(10);
            item.UseForAutoProcess = record.GetYN(11);
            item.AutoProcessDay = record.GetInt32(12);
            item.LastFourDigits = record.GetString(13);
            item.Token = record.GetString(14);
            item.UseForNonRecurAuto = record.GetYN(15);
            item.MaxNonRecurAmount = record.GetDouble(16);
            item.DaysPastInvoiceToHold = record.GetInt32(17);
            item.CustomerBillId = record.GetInt32(18);
            item.ProcurementCode = record.GetString(21);
            item.BitOptions = record.GetInt32(22);
        }

        /// <summary>
        /// Overwrites every field but Id from dbo.Customer_CC_Refresh, whose columns start with the
        /// customer number at 0, one position earlier than in the token query. Does nothing for an
        /// Id of 0 or below, and leaves the item unchanged when no row comes back.
        /// </summary>
        public void Refresh(CreditCardInfo item)
        {
            if (item.Id > 0)
                using (var cn = new SqlConnection(_connectionString))
                using (var cmd = new SqlCommand("dbo.Customer_CC_Refresh", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@Customer_CC_Id", item.Id);

                    cn.Open();
                    using (var dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        if (dr.Read())
                        {
                            item.CustomerNumber = dr.GetString(0);
                            item.CardType = dr.GetString(1);
                            item.EncryptedNumber = dr.GetString(2);
                            item.ExpirationMonth = dr.GetString(3);
                            item.ExpirationYear = dr.GetString(4);
                            item.AccountName = dr.GetString(5);
                            item.PaymentMethod = dr.GetString(6);
                            item.Address = dr.GetString(7);
                            item.PostalCode = dr.GetString(8);
                            item.SecurityCode = dr.GetString(9);
                            item.UseForAutoProcess = dr.GetYN(10);
                            item.AutoProcessDay = dr.GetInt32(11);
                            item.LastFourDigits = dr.GetString(12);
                            item.Token = dr.GetString(13);
                            item.UseForNonRecurAuto = dr.GetYN(14);
                            item.MaxNonRecurAmount = dr.GetDouble(15);
                            item.DaysPastInvoiceToHold = dr.GetInt32(16);
                            item.CustomerBillId = dr.GetInt32(17);
                            item.ProcurementCode = dr.GetString(18);
                            item.BitOptions = dr.GetInt32(19);
                        }
                }
        }

        public int Add(CreditCardInfo item)
        {
            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.Customer_CC_Add", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@Customer_Number", item.CustomerNumber);
                // The stored type is the normalized code, so "Master Card" is saved as "MAST",
                // while item.CardType itself keeps the value it was given.
                cmd.Parameters.AddWithValue("@card_type", NormalizeCardType(item.CardType));
                // The card is identified by its token and last four digits, and the number column
                // is sent empty.
                cmd.Parameters.AddWithValue("@card_number", "");
                cmd.Parameters.AddWithValue("@expiration_month", item.ExpirationMonth);
                cmd.Parameters.AddWithValue("@expiration_year", item.ExpirationYear);
                cmd.Parameters.AddWithValue("@account_name", item.AccountName);
                cmd.Parameters.AddWithValue("@payment_method", item.PaymentMethod);
                cmd.Parameters.AddWithValue("@customer_address", item.Address);
                cmd.Parameters.AddWithValue("@customer_postalcode", item.PostalCode);
                // The card's security code is never stored.
                cmd.Parameters.AddWithValue("@security_code", string.Empty);
                cmd.Parameters.AddWithValue("@auto_process", item.UseForAutoProcess.ToYN());
                cmd.Parameters.AddWithValue("@auto_day", item.AutoProcessDay);
                cmd.Parameters.AddWithValue("@last_four", item.LastFourDigits);
                cmd.Parameters.AddWithValue("@ach_direct_token", item.Token);
                cmd.Parameters.AddWithValue("@UsedForNonRecurAuto", item.UseForNonRecurAuto.ToYN());
                cmd.Parameters.AddWithValue("@MaxNonRecurAmount", item.MaxNonRecurAmount);
                cmd.Parameters.AddWithValue("@days_past_invoice_to_hold", item.DaysPastInvoiceToHold);
                cmd.Parameters.AddWithValue("@customer_bill_id", item.CustomerBillId);
                // A null procurement code is stored as an empty string, and null bit options are
                // stored as 0.
                cmd.Parameters.AddWithValue("@procurement_code", item.ProcurementCode ?? string.Empty);
                cmd.Parameters.AddWithValue("@bit_options", item.BitOptions.GetValueOrDefault());

                // The procedure fills this parameter; it is read after ExecuteNonQuery and cast to
                // int.
                cmd.Parameters.Add("@customer_cc_id", SqlDbType.Int).Direction = ParameterDirection.Output;

                cn.Open();
                cmd.ExecuteNonQuery();

                item.Id = (int)cmd.Parameters["@customer_cc_id"].Value;
            }
            // Logging runs after the connection is disposed, so a failed insert throws before
            // anything is logged.
            LogEdit(item, EditType.Add);

            return item.Id;
        }

        public void Update(CreditCardInfo item)
        {
            Update(item, false);
        }

        /// <summary>
        /// Saves all fields keyed by item.Id under the same rules as Add: normalized type, and
        /// empty number and security code. updateService only changes how the edit is logged.
        /// </summary>
        protected void Update(CreditCardInfo item, bool updateService)
        {
            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.Customer_CC_Upd", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@customer_cc_id", item.Id);
                cmd.Parameters.AddWithValue("@Customer_Number", item.CustomerNumber);
                cmd.Parameters.AddWithValue("@card_type", NormalizeCardType(item.CardType));
                cmd.Parameters.AddWithValue("@card_number", string.Empty);
                cmd.Parameters.AddWithValue("@expiration_month", item.ExpirationMonth);
                cmd.Parameters.AddWithValue("@expiration_year", item.ExpirationYear);
                cmd.Parameters.AddWithValue("@account_name", item.AccountName);
                cmd.Parameters.AddWithValue("@payment_method", item.PaymentMethod);
                cmd.Parameters.AddWithValue("@customer_address", item.Address);
                cmd.Parameters.AddWithValue("@customer_postalcode", item.PostalCode);
                cmd.Parameters.AddWithValue("@security_code", string.Empty);
                cmd.Parameters.AddWithValue("@auto_process", item.UseForAutoProcess.ToYN());
                cmd.Parameters.AddWithValue("@auto_day", item.AutoProcessDay);
                cmd.Parameters.AddWithValue("@last_four", item.LastFourDigits);
                cmd.Parameters.AddWithValue("@ach_direct_token", item.Token);
                cmd.Parameters.AddWithValue("@UsedForNonRecurAuto", item.UseForNonRecurAuto.ToYN());
                cmd.Parameters.AddWithValue("@MaxNonRecurAmount", item.MaxNonRecurAmount);
                cmd.Parameters.AddWithValue("@days_past_invoice_to_hold", item.DaysPastInvoiceToHold);
                cmd.Parameters.AddWithValue("@customer_bill_id", item.CustomerBillId);
                cmd.Parameters.AddWithValue("@procurement_code", item.ProcurementCode ?? string.Empty);
                cmd.Parameters.AddWithValue("@bit_options", item.BitOptions.GetValueOrDefault());

                cn.Open();
                cmd.ExecuteNonQuery();
            }
            LogEdit(item, EditType.Update, updateService);
        }

        /// <summary>
        /// Applies account-updater data to every stored card that has the same token. When none is
        /// found and the token starts with "mth_", the lookup is retried without that prefix. The
        /// matched cards are then saved with the prefixed token, so later lookups find them on the
        /// first try.
        /// </summary>
        public void Update(PaymentProcessing.Processors.UpdatedCardInfo item)
        {
            IList<CreditCardInfo> cards = FindCardByToken(item.Token);
            if (cards.Count == 0 && item.Token.Substring(0,4) == "mth_")
                cards = FindCardByToken(item.Token.Substring(4));
            foreach (CreditCardInfo info in cards)
            {
                info.Token = item.Token;
                info.ExpirationMonth = item.ExpirationMonth;
                // Only the part of the year returned by Right(2) is stored.
                info.ExpirationYear = item.ExpirationYear.Right(2);
                info.LastFourDigits = item.LastFourDigits;
                // true marks the change as coming from the updater service, both in EditLog and in
                // SEFTLogger.
                Update(info, true);
            }
        }

        /// <summary>
        /// Ignores a null card or an unsaved one (Id below 1).
        /// </summary>
        public void Delete(CreditCardInfo info)
        {
            if (info == null || info.Id < 1) return;
            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.Customer_CC_Del", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@customer_cc_id", info.Id);

                cn.Open();
                cmd.ExecuteNonQuery();
            }
            // Logged before Clear, because the log entry uses the card type, last four digits,
            // customer number and token.
            LogEdit(info, EditType.Delete);
            info.Clear();
        }

        /// <summary>
        /// Builds a message such as "Updated Credit Card VISA - 4242" from the card type and last
        /// four digits. It writes the message to EditLog under AR_Customer, keyed by customer
        /// number, with the token as the last value. Updater-service edits are also written to
        /// SEFTLogger.
        /// </summary>
        private void LogEdit(CreditCardInfo info, EditType editType, bool updateService = false)
        {
            var cardName = info.CardType + " - " + info.LastFourDigits;
            switch (editType)
            {
                case EditType.Add:
                    cardName = "Added Credit Card " + cardName;
                    break;
                case EditType.Delete:
                    cardName = "Deleted Credit Card " + cardName;
                    break;
                case EditType.Update:
                    if (updateService)
                        cardName = "The Account Updater service Updated Credit Card " + cardName;
                    else
                        cardName = "Updated Credit Card " + cardName;
                    break;
                default:
                    cardName = "Unknown edit type for credit card " + cardName;
                    break;
            }

            EditLog.Add(_connectionString, _QualelixUser ?? EditLog.DefaultUser,
                "AR_Customer", editType, "Customer_Number", info.CustomerNumber,
                cardName, info.Token);
            if (updateService)
            {
                SEFTLogger logger = new SEFTLogger(_connectionString);
                logger.Write(cardName, false);
            }
        }

        /// <summary>
        /// Upper-cases the type and maps known spellings to short codes; anything else comes back
        /// upper-cased, for example "visa" gives "VISA".
        /// </summary>
        internal static string NormalizeCardType(string ct)
        {
            switch (ct.ToUpper())
            {
                case "MC":
                case "MASTERCARD":
                case "MASTER CARD":
                    return "MAST";
                case "DISCOVER":
                case "DISCOVER CARD":
                    return "DISC";
                case "AMER":
                case "AMEX":
                case "AMERICANEXPRESS":
                case "AMERICAN EXPRESS":
                    return "AMER";
                case "DINERS":
                case "DINERS CLUB":
                    return "DINE";
                // "JBC" is accepted as a spelling of JCB.
                case "JBC":
                case "JCB":
                case "JCB CARD":
                    return "JCB";
                default:
                    return ct.ToUpper();
            }
        }

    }
}

/*
 * Posts a set of previously funded ACH transactions as one deposit batch inside a single database
 * transaction, so that either every transaction is posted or none is. DoPosting first reads the
 * reversal account and category, opens the transaction, and creates the batch with a total derived
 * from the input. It then calls PostTransaction for each item. PostTransaction creates a deposit
 * check with its details, confirms the register, records a collection event for debits and marks
 * the ACH row as posted. Any non-empty message or exception rolls back the whole run, and an empty
 * string returned from DoPosting means success.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Collections.Generic;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Data.GeneralLedger;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Collections;
using PaymentProcessing.Models.Deposits;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.Data
{
    public sealed class PostPreviouslyFundedPayments : PostingBase
    {
        /// <summary>
        /// Set by DoPosting before the loop and read by PostTransaction for the batch id, so
        /// PostTransaction must only run after the batch exists.
        /// </summary>
        private DepositBatch _depositBatch;
        /// <summary>
        /// Filled by InitializeReversalInfo and used as the account and category for the single
        /// detail of A, M and U transactions; if no setup row is found, they keep their earlier
        /// values, which are null on a fresh instance.
        /// </summary>
        private string _ReversalAccount;
        private string _ReversalCategory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userCode"></param>
        /// <param name="connectionString"></param>
        /// <param name="merchantId"> </param>
        /// <param name="postingDate"> </param>
        public PostPreviouslyFundedPayments(string userCode, string connectionString, string merchantId, DateTime postingDate)
        {
            _logger = new DebugLogger();
            UserCode = userCode;
            ConnectionString = connectionString;
            // This text becomes the description of the deposit batch created in DoPosting.
            Description = "Posting Z Transactions";
            PostingDate = postingDate;
            SEFTLogger = new SEFTLogger(connectionString);
        }

        /// <summary>
        /// This method posts ACH (Payment Processing) transactions.
        /// </summary>
        public string DoPosting(IEnumerable<ITransPostingInfo> transactions)
        {
            // Tracks whether a transaction is open, so the catch block rolls back only when
            // BeginTransaction has succeeded and no earlier rollback has run.
            var haveTransaction = false;
            var resultMessage = string.Empty;
            
            try
            {
                // This runs before BeginTransaction because its command carries no transaction,
                // and SqlClient refuses to run such a command while a local transaction is pending
                // on the connection.
                InitializeReversalInfo();

                //In transaction
                BeginTransaction();
                haveTransaction = true;

                // The transactions sequence is enumerated twice, once for the total here and once
                // in the loop, so it must yield the same items both times.
                _depositBatch = new DepositBatch()
                {
                    CreatedBy = UserCode,
                    Date = PostingDate,
                    Description = Description,
                    EnteredAmount = -CalculateTapeTotal(transactions),
                    Memo = "Previously Funded (Z) Transactions",
                    ReadyToDeposit = "N"
                };
                _depositBatch.TapeTotal = _depositBatch.EnteredAmount;
                _depositBatch.DepositBatchId = CreateBatchDeposit(_depositBatch);

                // A zero id from the procedure counts as failure; the transaction is rolled back
                // and nothing is posted.
                if (_depositBatch.DepositBatchId == 0)
                {
                    RollbackTransaction();
                    haveTransaction = false;
                    SEFTLogger.Write("Failed to create batch deposit when posting previously funded transactions.", true);
                    return "Failed to create batch deposit!";
                }
                
                //Loop through each transaction
                foreach (var tran in transactions)
                {
                    // PostTransaction returns an empty string on success and a message otherwise.
                    // The first failure stops the loop and undoes every item already posted in
                    // this run.
                    resultMessage = PostTransaction(tran);

                    if (!string.IsNullOrEmpty(resultMessage))
                    {
                        RollbackTransaction();
                        haveTransaction = false;
                        SEFTLogger.Write(string.Format("Error {0} with ACH_Id {1} when posting previously funded transactions.", resultMessage, tran.AchId), true);
                        return resultMessage;
                    }
                }
                // The commit is reached only when every item posted. With an empty input, an empty
                // batch is still committed and an empty string is returned.
                CommitTransaction();
            }
            catch (Exception ex)
            {
                // Exceptions reach this point from the reversal lookup, the batch creation, the
                // commit, or parts of PostTransaction outside its own try block, such as Start.
                if (haveTransaction)
                {
                    RollbackTransaction();
                }
                _logger.Write(ex, "Exception while posting previously funded transactions.");
                SEFTLogger.Write("Exception while posting previously funded transactions.", true, ex);
                return ex.Message;
            }

            // On success this is the last empty message from PostTransaction, or the initial empty
            // string when there were no items.
            return resultMessage;
        }

        /// <summary>
        /// Get the reversal information from AR_Setup_Processing and store it for when we need it during the posting run.
        /// </summary>
        private void InitializeReversalInfo()
        {
            // Only the first row is read, so the result depends on a single AR_Setup_Processing
            // row joining to an item with an account and a category.
            var sql = @"SELECT i.Item_Id, i.Item_Code, i.[Description], gl.Account_Code, cat.Category_Code 
FROM dbo.AR_Item i INNER JOIN dbo.AR_Setup_Processing s ON s.Returned_Payment_Invoice_Item_Code = i.Item_Code 
INNER JOIN dbo.GL_Account gl ON i.Account_Id = gl.Account_Id
INNER JOIN dbo.AR_Category cat ON i.Category_Id = cat.Category_Id
";
            using (SqlCommand cmd = new SqlCommand(sql, Connection)) //no transaction routing needed. This SQL will never be rolled back.
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;

                using (IDataReader sdr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (sdr.Read())
                    {
                        // Columns 3 and 4 are the account code and category code. GetString throws
                        // if either is NULL.
                        _ReversalAccount = sdr.GetString(3);
                        _ReversalCategory = sdr.GetString(4);
                    }
                }
            }
        }

        /// <summary>
        /// Use the stored procedure to get the created Register Number
        /// </summary>
        /// <param name="depositCheckId"></param>
        /// <returns></returns>
        public int GetRegisterNumber(int depositCheckId)
        {
            // This command joins the open transaction so that it can see the deposit check created
            // earlier in the same run.
            using (var cmd = new SqlCommand("dbo.Get_Register_For_Deposit_Check", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                cmd.Parameters.Add("@register_number", SqlDbType.Int);
                cmd.Parameters["@register_number"].Direction = ParameterDirection.Output;

                cmd.ExecuteNonQuery();

                int regNumber;
                // If the output is NULL, ToString gives an empty string, TryParse fails and the
                // method returns 0. That value is passed on unchecked to RegisterPostConfirm.
                int.TryParse(cmd.Parameters["@Register_Number"].Value.ToString(), out regNumber);
                return regNumber;
            }
        }

        private decimal CalculateTapeTotal(IEnumerable<ITransPostingInfo> transactions)
        {
            // Credits count negatively and debits positively, and the sum is rounded to two
            // decimal places. For example, 10.005 rounds to 10.00 under the default banker's
            // rounding.
            return Math.Round(transactions.Select(i => i.IsCredit ? -i.InvoiceAmount : i.InvoiceAmount).Sum(), 2);
        }

        private string PostTransaction(ITransPostingInfo transaction)
        {
            // An item not flagged Posted aborts the whole run, not just this item.
            if (!transaction.Posted)
            {
                return "Transaction not posted!";
            }

            // Reference and RegisterType are set before Start, so that each item begins its own
            // posting on the base class. A PostingId of 0 after Start is treated as failure.
            Reference = transaction.CustomerNumber;
            RegisterType = "PYMT";

            Start();
            if (PostingId == 0)
            {
                return "Posting Start returned zero!";
            }
            
            try
            {
                // The sign is the opposite of the tape sign. A credit of 30.00 becomes +30.00 and
                // a debit of 100.00 becomes -100.00, so the checks sum to the batch's
                // EnteredAmount.
                var depositCheck = new DepositCheck()
                {
                    DepositBatchId = _depositBatch.DepositBatchId,
                    TransactionDate = PostingDate,
                    PaymentMethod = transaction.PaymentMethodCode,
                    PayeeType = PayeeType.Customer,
                    CustomerNumber = transaction.CustomerNumber,
                    VendorCode = "1",
                    EmployeeCode = "1",
                    Other = string.Empty,
                    CheckNumber = "ACH",
                    CheckDate = PostingDate,
                    Amount = transaction.IsCredit ? transaction.InvoiceAmount : -transaction.InvoiceAmount,
                    Memo = "ACH Z Transactions",
                    BranchCode = transaction.BranchCode,
                    HasImage = "N"
                };

                //create deposit check with memo 
                depositCheck.Id = CreateDepositCheck(depositCheck, transaction.AchId);
				
                if (depositCheck.Id == 0)
                {
                    return "Deposit check id can't be zero!";
                }
                
                // The unapplied cash and advance deposit ids are passed as 1 for every detail row
                // created here.
                var depositCheckDetailId = 0;
                var unappliedCashId = 1;
                var advanceDepositId = 1;
                switch (transaction.TypeUAIM)
                {
                    case "I":
                        // The reader is closed when this call returns, which frees the connection
                        // for the detail inserts in the loop below.
                        var achInvoices = GetACHInvoicesForZTrans(transaction.AchId);

                        //negative amounts keep with SEFT process
                        foreach (var invoice in achInvoices)
                        {
                            // Each invoice amount is negated here. An invoice of 40.00 becomes a
                            // -40.00 detail, while the invoice's own account and category come
                            // from the transaction.
                            depositCheckDetailId = CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id,
                                transaction.TypeUAIM, unappliedCashId,
                                advanceDepositId, invoice.InvoiceNumber.ToString(),
                                transaction.AccountCode, -invoice.InvoiceAmount, transaction.CategoryCode);

                            // Stopping at the first zero id leaves earlier details in place until
                            // DoPosting rolls back the transaction.
                            if (depositCheckDetailId == 0)
                            {
                                return "Deposit check detail id can't be zero!";
                            }
                        }
                        break;
                    case "A":
                    case "M":
                    case "U":
                        // The detail takes the check's own signed amount. A debit of 100.00 gives
                        // a -100.00 detail against _ReversalAccount and _ReversalCategory.
                        depositCheckDetailId = CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id,
                            "M", unappliedCashId, advanceDepositId, string.Empty, _ReversalAccount,
                            depositCheck.Amount, _ReversalCategory);
                        if (depositCheckDetailId == 0)
                        {
                            return "Deposit check detail id can't be zero!";
                        }
                        //account was closed, in addition to a return item, we also need to create a Chargeback invoice.
                        var invoiceHelper = new InvoiceHelper(Transaction, Connection);
                        // The chargeback invoice uses the opposite sign of the check. For the
                        // 100.00 debit, the check is -100.00 and the invoice is +100.00. The
                        // helper shares the connection and transaction, so a rollback removes it
                        // too.
                        invoiceHelper.CreateChargebackInvoice(transaction.CustomerNumber, -depositCheck.Amount, string.Format("Chargeback invoice for ACH: {0}.", transaction.AchId));
                        break;
                    default:
                        return string.Format("Unknown Transaction type {0} in ACH ID: {1}.", transaction.TypeUAIM, transaction.AchId);
                }

                // The register is looked up only after all detail rows exist for this check.
                var registerNumber = GetRegisterNumber(depositCheck.Id);

                RegisterPostConfirm(registerNumber);

                // Only debits get a collection event. Its Payment is the negated check amount, so
                // a 100.00 debit records 100.
                if (!transaction.IsCredit)
                {
                    var rejectEvent = new CollectionEvent()
                    {
                        CustomerNumber = transaction.CustomerNumber,
                        CollectionStatusCode = "N/A",
                        CollectionActivityCode = "Posted Payment",
                        CollectionActivityId = 7,
                        PostingDate = PostingDate,
                        Description = "EFT Payment Reversed",
                        UserCode = UserCode,
                        Payment = 0 - depositCheck.Amount,
                        Balance = 0
                    };
                    var collectionsHandler = new PaymentProcessing.Data.Collections.CollectionsHandler();
                    collectionsHandler.Add(rejectEvent, Connection, Transaction); //this will NOT create a SMART system collection event.
                }

                // The ACH row is linked to the check last, so it is marked only after every other
                // write for this item has succeeded.
                UpdateACHTransZPost(transaction.AchId, depositCheck.Id);

                Finish();
            }
            catch (Exception ex)
            {
                // The exception is logged and turned into a message instead of rethrown. DoPosting
                // then sees a non-empty string and rolls back the run.
                _logger.Write(ex, string.Format("Exception in PostPreviouslyFundedPayments.PostTransaction for ACH_Id {0}.", transaction.AchId));
                SEFTLogger.Write(string.Format("Exception in PostPreviouslyFundedPayments.PostTransaction for ACH_Id {0}.", transaction.AchId), true, ex);
                return ServiceLogHelper.AllExceptionMessages(ex);
            }
            
            return string.Empty;
        }

        /// <summary>
        /// This method creates the deposit check.
        /// </summary>
        /// <param name="depositCheck"></param>
        /// <param name="achId"> </param>
        /// <returns></returns>
        private int CreateDepositCheck(DepositCheck depositCheck, int achId)
        {
            // The values are logged before the procedure runs, so a failed call still leaves a
            // record of what was attempted.
            SEFTLogger.Write(string.Format("Creating deposit check for ACH_Id {0}, check number {1}, Amount {2:F2}, Memo {3}", 
                achId, depositCheck.CheckNumber, depositCheck.Amount, depositCheck.Memo));

            using (SqlCommand cmd = new SqlCommand("dbo.Deposit_Check_ADD", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@deposit_batch_id", depositCheck.DepositBatchId);
                cmd.Parameters.AddWithValue("@transaction_date", depositCheck.TransactionDate);
                cmd.Parameters.AddWithValue("@payment_method_code", depositCheck.PaymentMethod);

                // A PayeeType outside these four cases adds no @type_cveo parameter. This class
                // always passes Customer.
                switch (depositCheck.PayeeType)
                {
                    case PayeeType.Customer:
                        cmd.Parameters.AddWithValue("@type_cveo", "C");
                        break;
                    case PayeeType.Vendor:
                        cmd.Parameters.AddWithValue("@type_cveo", "V");
                        break;
                    case PayeeType.Employee:
                        cmd.Parameters.AddWithValue("@type_cveo", "E");
                        break;
                    case PayeeType.Other:
                        cmd.Parameters.AddWithValue("@type_cveo", "O");
                        break;
                }

                cmd.Parameters.AddWithValue("@customer_number", depositCheck.CustomerNumber);
                cmd.Parameters.AddWithValue("@vendor_code", depositCheck.VendorCode);
                cmd.Parameters.AddWithValue("@employee_code", depositCheck.EmployeeCode);
                cmd.Parameters.AddWithValue("@other", depositCheck.Other);
                cmd.Parameters.AddWithValue("@check_number", depositCheck.CheckNumber);
                // Only the date part of the check date is sent; the time of day is dropped.
                cmd.Parameters.AddWithValue("@check_date", depositCheck.CheckDate.Date);
                cmd.Parameters.AddWithValue("@amount", depositCheck.Amount);
                cmd.Parameters.AddWithValue("@memo", depositCheck.Memo);
                cmd.Parameters.AddWithValue("@branch_code", depositCheck.BranchCode);
                cmd.Parameters.AddWithValue("@has_image", depositCheck.HasImage);

                var outparm = new SqlParameter("@deposit_check_id", SqlDbType.Int) {Direction = ParameterDirection.Output};
                cmd.Parameters.Add(outparm);
                cmd.ExecuteNonQuery();

                // Convert.ToInt32 throws on a NULL output. The zero check in PostTransaction
                // therefore relies on the procedure returning 0 rather than NULL.
                depositCheck.Id = Convert.ToInt32(outparm.Value);
            }
			
            SEFTLogger.Write(string.Format("Created deposit check Id {0} for ACH_Id {1}", depositCheck.Id, achId));

            // The ACH id is written with a separate update on the new row inside the same
            // transaction, so it is undone by a rollback along with the check.
            using (var cmd2 = new SqlCommand("update AR_Deposit_Check set Ach_Id = @achId where Deposit_Check_Id = @depositCheckId", Connection, Transaction))
            {
                cmd2.CommandType = CommandType.Text;

                cmd2.Parameters.AddWithValue("@achId", achId);
                cmd2.Parameters.AddWithValue("@depositCheckId", depositCheck.Id);

                cmd2.ExecuteNonQuery();
            }

            return depositCheck.Id;
        }

        /// <summary>
        /// This creates the deposit check deposit.
        /// </summary>
        /// <param name="depositBatchId"></param>
        /// <param name="depositCheckId"></param>
        /// <param name="typeUAIM"> </param>
        /// <param name="unappliedCashId"> </param>
        /// <param name="advanceDepositId"> </param>
        /// <param name="invNumber"></param>
        /// <param name="incomeAccountCode"></param>
        /// <param name="amount"></param>
        /// <param name="categoryCode"> </param>
        /// <returns></returns>
        private int CreateDepositCheckDetail(int depositBatchId, int depositCheckId, string typeUAIM, 
                                            int unappliedCashId, int advanceDepositId, string invNumber,
                                            string incomeAccountCode, decimal amount, string categoryCode)
        {
            using (SqlCommand cmd = new SqlCommand("dbo.Deposit_Check_Detail_ADD", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@deposit_batch_id", depositBatchId);
                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                cmd.Parameters.AddWithValue("@type_uaim", typeUAIM);
                cmd.Parameters.AddWithValue("@unapplied_cash_id", unappliedCashId);
                cmd.Parameters.AddWithValue("@advance_deposit_id", advanceDepositId);
                cmd.Parameters.AddWithValue("@invoice_number", invNumber);
                cmd.Parameters.AddWithValue("@income_account_code", incomeAccountCode);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@category_code", categoryCode);

                var outparm = new SqlParameter("@check_detail_id", SqlDbType.Int) {Direction = ParameterDirection.Output};
                cmd.Parameters.Add(outparm);

                cmd.ExecuteNonQuery();
                // A returned 0 is treated as failure by the caller, while a NULL output throws
                // here instead.
                return Convert.ToInt32(outparm.Value);
            }
        }

        /// <summary>
        /// The list is built before the reader is disposed, so callers can use it after the command
        /// closes.
        /// </summary>
        public IList<AchInvoice> GetACHInvoicesForZTrans(int achId)
        {
            using (SqlCommand cmd = new SqlCommand("dbo.SEFT_Get_ACH_Invoices_ZTrans", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@ach_id", achId);
                using (SqlDataReader sdr = cmd.ExecuteReader())
                {
                    return AchInvoice.ReadAchInvoices(sdr);
                }
            }
        }

        /// <summary>
        /// This method creates the deposit batch.
        /// </summary>
        /// <param name="depBatch"></param>
        /// <returns></returns>
        private int CreateBatchDeposit(DepositBatch depBatch)
        {
            // This runs inside the transaction, so the batch itself disappears if any later step
            // rolls back.
            using (var cmd = new SqlCommand("dbo.Deposit_Batch_ADD", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@description", depBatch.Description);
                cmd.Parameters.AddWithValue("@date", depBatch.Date);
                cmd.Parameters.AddWithValue("@tape_total", depBatch.TapeTotal);
                // Both the tape total and the entered amount are sent from TapeTotal, which
                // DoPosting sets equal to EnteredAmount.
                cmd.Parameters.AddWithValue("@entered_amount", depBatch.TapeTotal);
                cmd.Parameters.AddWithValue("@memo", depBatch.Memo);
                cmd.Parameters.AddWithValue("@ready_to_deposit", depBatch.ReadyToDeposit);
                cmd.Parameters.AddWithValue("@check_21", "N");
                cmd.Parameters.AddWithValue("@created_by", depBatch.CreatedBy);

                var outparm = new SqlParameter("@deposit_batch_id", SqlDbType.Int) {Direction = ParameterDirection.Output};
                cmd.Parameters.Add(outparm);
                cmd.ExecuteNonQuery();

                return Convert.ToInt32(outparm.Value);
            }
        }

        private void UpdateACHTransZPost(int achId, int depositCheckId)
        {
            // The ACH row is stamped with the deposit check id. Because this happens inside the
            // transaction, a rollback leaves the ACH row unposted for a later run.
            using (SqlCommand cmd = new SqlCommand("dbo.ACH_ZPost", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@ach_id", achId);
                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);

                cmd.ExecuteNonQuery();
            }
        }
    }
}

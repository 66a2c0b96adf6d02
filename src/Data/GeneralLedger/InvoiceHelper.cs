/*
 * Creates a returned-payment chargeback invoice, made of a header and one line item, inside a
 * connection and transaction supplied by the caller. CreateChargebackInvoice first takes the next
 * invoice number. It then resolves the customer's branch, primary bill id and site id, the default
 * receivables account, the returned-payment item and invoice description, the item's category and
 * the default terms, and throws when a required setup value is missing. It builds an Invoice,
 * writes it through CreateInvoice and then adds the single line through CreateInvoiceItem. The
 * item, description and terms lookups are cached in fields for the life of the helper, and every
 * command runs on the shared connection, which no method here opens, commits or closes.
 */
namespace PaymentProcessing.Data.GeneralLedger
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using Models;
    using Models.Payments;
    using Extensions;
    using PaymentProcessing.Processors.Exceptions;
    using Utility;

    internal class InvoiceHelper
    {
        /// <summary>
        /// Keeps the caller's transaction and connection. The connection must already be open,
        /// because the commands here execute without opening it, and every command is enlisted in
        /// this transaction.
        /// </summary>
        public InvoiceHelper(SqlTransaction transaction, SqlConnection connection)
        {
            Transaction = transaction;
            Connection = connection;
        }

        protected SqlTransaction Transaction { get; set; }

        protected SqlConnection Connection { get; set; }

        /// <summary>
        /// Returned-payment item from the receivables setup, loaded by the first chargeback and
        /// reused by later ones on this helper, so setup changes made in the meantime are not seen.
        /// </summary>
        private LookupItem _ReversalInvoiceItem;

        /// <summary>
        /// Invoice description code for returned payments, cached the same way as the item.
        /// </summary>
        private LookupItem _ReversalInvoiceDescription;

        /// <summary>
        /// Default terms, cached the same way; only the code is used on the invoice.
        /// </summary>
        private LookupItem _Terms;

        /// <summary>
        /// Builds and writes one chargeback invoice for the customer; a blank account is replaced
        /// by the default receivables account, and a null category by the category of the
        /// returned-payment item.
        /// </summary>
        public void CreateChargebackInvoice(string customerNumber, decimal amount, string memo, string account = null, string category = null)
        {
            var arDate = PaymentProcessingConstants.NullDate;
            // The number is taken before any setup check, so a throw below happens after
            // Invoice_Next has already run in the caller's transaction.
            var invoiceNumber = GetNextInvoiceNumber();
            // The branch, bill and site lookups do not fail for an unknown customer: they fall
            // back to "N/A", 1 and 1.
            string branchCode = _GetBranchCode(customerNumber);
            var billId = _GetCustomerBillId(customerNumber);
            var siteId = _GetCustomerSiteId(customerNumber);

            // Null, empty and whitespace accounts all count as not given; the default account read
            // from setup must then be non-empty, or the method throws.
            if (string.IsNullOrWhiteSpace(account))
            {
                account = _GetAccountCode();
                if (string.IsNullOrEmpty(account))
                {
                    throw new Exception("A/R account specified in 'Sedona Setup - AR - GL Account Defaults' does not exist.");
                }
            }

            if (_ReversalInvoiceItem == null)
            {
                _ReversalInvoiceItem = GetReturnPaymentItem();
                if (_ReversalInvoiceItem == null)
                {
                    throw new Exception("Item code specified in 'Sedona Setup - AR - Setup Processing - EFT Returned Payment Invoice' does not exist.");
                }
            }

            if (_ReversalInvoiceDescription == null)
            {
                _ReversalInvoiceDescription = GetReturnPaymentDescription();
                if (_ReversalInvoiceDescription == null)
                {
                    throw new Exception("(Invoice) Description code specified in 'Sedona Setup - AR - Setup Processing - EFT Returned Payment Invoice' does not exist.");
                }
            }

            // Only null triggers the lookup: an empty or whitespace category passed by the caller
            // is kept as it is.
            if (category == null)
            {
                category = _GetItemCategoryCode(_ReversalInvoiceItem.Code);
            }

            if (_Terms == null)
            {
                _Terms = GetDefaultTerms();
                if (_Terms == null)
                {
                    throw new Exception("Term specified in 'Sedona Setup - CM - Data Entry Defaults' does not exist.");
                }
            }

            // The invoice starts unpaid: Amount and NetDue both equal the charged amount, with
            // credit, payment and tax at zero, so 125.00 gives Amount 125.00 and NetDue 125.00.
            // The invoice, posting and aging dates are today at midnight, while IssueDate carries
            // the current time, and the unused service, payment and printed dates take the shared
            // null date.
            var invoice = new Invoice
            {
                TypeJsco = "O"
                , InvoiceNumber = invoiceNumber
                , CustomerNumber = customerNumber
                , CustomerBillId = billId
                , CustomerSiteId = siteId
                , InvoiceDate = DateTime.Today
                , PostingDate = DateTime.Today
                , AgingDate = DateTime.Today
                , IssueDate = DateTime.Now
                , CategoryCode = category ?? "N/A"
                , AccountCode = account
                , Amount = amount
                , Credit = 0
                , Payment = 0
                , NetDue = amount
                , TaxAmount = 0
                , TermCode = _Terms.Code
                , AdvanceDeposit = 0
                , PoNumber = ""
                , SalespersonCode = ""
                , DepartmentCode = ""
                , JobCode = ""
                , InvoiceDescriptionCode = _ReversalInvoiceDescription.Code
                , ServiceStartDate = arDate
                , ServiceEndDate = arDate
                , PaymentDate = arDate
                , Memo = memo
                , LastAgingBucket = 1
                , IsFinanceCharge = false
                , IsTaxable = false
                , AlternateTaxGroupCode = ""
                , InPrintQueue = false
                , InEmailQueue = false
                , WarehouseCode = ""
                , ServiceTicketNumber = 0
                , GstTaxAmount = 0
                , SubCustomerSiteId = 1
                , AlarmAccount = ""
                , Contact = ""
                , PrintedDate = arDate
                , Complete = true
                , BranchCode = branchCode
                , TaxExemptNumber = ""
                , GstTaxExemptNumber = ""
                , LateFeeAmount = 0
                , UserCode = "SedonaEFT"
            };

            CreateInvoice(invoice);

            // The line is tied to the invoice by invoice number, not by the id CreateInvoice
            // returns, and it carries the returned-payment item's code and description for the
            // full amount.
            CreateInvoiceItem(
                invoiceNumber
                , _ReversalInvoiceItem.Code
                , _ReversalInvoiceItem.Description
                , siteId
                , amount
            );
        }

        /// <summary>
        /// Inserts the invoice header through Invoice_Add in the caller's transaction and returns
        /// the new invoice id from the output parameter. It sets no timeout, so the provider
        /// default applies, unlike the lookup queries here. Any failure is passed to TryEmailError
        /// and then rethrown, wrapped in an Exception that names this method and holds the original
        /// as its inner exception.
        /// </summary>
        public int CreateInvoice(Invoice i)
        {
            try
            {
                using (var command = new SqlCommand("Invoice_Add", Connection, Transaction))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@type_JSCO", i.TypeJsco);
                    command.Parameters.AddWithValue("@invoice_number", i.InvoiceNumber);
                    command.Parameters.AddWithValue("@customer_number", i.CustomerNumber);
                    command.Parameters.AddWithValue("@customer_bill_id", i.CustomerBillId);
                    command.Parameters.AddWithValue("@customer_site_id", i.CustomerSiteId);
                    command.Parameters.AddWithValue("@invoice_date", i.InvoiceDate);
                    command.Parameters.AddWithValue("@posting_date", i.PostingDate);
                    command.Parameters.AddWithValue("@aging_date", i.AgingDate);
                    command.Parameters.AddWithValue("@issue_date", i.IssueDate);
                    command.Parameters.AddWithValue("@category_code", i.CategoryCode);
                    command.Parameters.AddWithValue("@ar_acct_code", i.AccountCode);
                    command.Parameters.AddWithValue("@amount", i.Amount);
                    command.Parameters.AddWithValue("@credit", i.Credit);
                    command.Parameters.AddWithValue("@payment", i.Payment);
                    command.Parameters.AddWithValue("@net_due", i.NetDue);
                    command.Parameters.AddWithValue("@tax_amount", i.TaxAmount);
                    command.Parameters.AddWithValue("@term_code", i.TermCode);
                    command.Parameters.AddWithValue("@adv_dep", i.AdvanceDeposit);
                    command.Parameters.AddWithValue("@po_number", i.PoNumber);
                    command.Parameters.AddWithValue("@salesperson", i.SalespersonCode);
                    // Only the department code is replaced by an empty string when null; the other
                    // string fields are sent as they stand.
                    command.Parameters.AddWithValue("@department", i.DepartmentCode ?? "");
                    command.Parameters.AddWithValue("@job_code", i.JobCode);
                    command.Parameters.AddWithValue("@inv_desc_code", i.InvoiceDescriptionCode);
                    command.Parameters.AddWithValue("@svc_start_date", i.ServiceStartDate);
                    command.Parameters.AddWithValue("@svc_end_date", i.ServiceEndDate);
                    command.Parameters.AddWithValue("@payment_date", i.PaymentDate);
                    command.Parameters.AddWithValue("@memo", i.Memo);
                    command.Parameters.AddWithValue("@last_aging_bucket", i.LastAgingBucket);
                    // Boolean fields go through ToYN before being sent, the same conversion used
                    // for the deposit flags.
                    command.Parameters.AddWithValue("@isfinancecharge", i.IsFinanceCharge.ToYN());
                    command.Parameters.AddWithValue("@istaxable", i.IsTaxable.ToYN());
                    command.Parameters.AddWithValue("@alt_taxgroup_code", i.AlternateTaxGroupCode);
                    command.Parameters.AddWithValue("@in_print_queue", i.InPrintQueue.ToYN());
                    command.Parameters.AddWithValue("@in_email_queue", i.InEmailQueue.ToYN());
                    command.Parameters.AddWithValue("@warehouse_code", i.WarehouseCode);
                    command.Parameters.AddWithValue("@service_ticket", i.ServiceTicketNumber);
                    command.Parameters.AddWithValue("@gst_tax_amount", i.GstTaxAmount);
                    command.Parameters.AddWithValue("@sub_customer_site_id", i.SubCustomerSiteId);
                    command.Parameters.AddWithValue("@alarm_account", i.AlarmAccount);
                    command.Parameters.AddWithValue("@contact", i.Contact);
                    command.Parameters.AddWithValue("@printed_date", i.PrintedDate);
                    command.Parameters.AddWithValue("@complete", i.Complete.ToYN());
                    command.Parameters.AddWithValue("@branch_code", i.BranchCode);
                    command.Parameters.AddWithValue("@tax_exempt_number", i.TaxExemptNumber);
                    command.Parameters.AddWithValue("@gsttax_exempt_number", i.GstTaxExemptNumber);
                    command.Parameters.AddWithValue("@late_fee_amt", i.LateFeeAmount);
                    command.Parameters.AddWithValue("@usercode", i.UserCode);

                    command.Parameters.Add("@invoice_id", SqlDbType.Int).Direction = ParameterDirection.Output;

                    command.ExecuteNonQuery();
                    return (int)(command.Parameters["@invoice_id"].Value ?? 0);
                }
            }
            catch (Exception ex)
            {
                // The report is sent here, before the rethrow, so it goes out even if a caller
                // later catches the wrapped exception.
                SedonaEftExceptions.TryEmailError(ex, "", false);
                throw new Exception("Error in InvoiceHelper.CreateInvoice", ex);
            }
        }

        /// <summary>
        /// Adds one line to an existing invoice through Invoice_Item_Add and returns the new line
        /// id. The line is one unit whose rate, amount and cycle amount all equal the given amount,
        /// so 125.00 gives quantity 1 at 125.00. Flags are fixed string literals, the linked job,
        /// system and ticket ids are set to 1, and every date takes the shared null date. Errors
        /// are reported and wrapped as in CreateInvoice.
        /// </summary>
        public int CreateInvoiceItem(int invoiceNumber, string itemCode, string itemDescription, int customerSiteId, decimal amount)
        {
            DateTime arDate = PaymentProcessingConstants.NullDate;

            try
            {
                using (var command = new SqlCommand("Invoice_Item_Add", Connection, Transaction))
                {
                    command.Parameters.AddWithValue("@invoice_number", invoiceNumber);
                    command.Parameters.AddWithValue("@customer_site_id", customerSiteId);
                    command.Parameters.AddWithValue("@item_code", itemCode);
                    command.Parameters.AddWithValue("@part_code", "");
                    command.Parameters.AddWithValue("@description", itemDescription);
                    command.Parameters.AddWithValue("@quantity", 1);
                    command.Parameters.AddWithValue("@uom_code", "EA");
                    command.Parameters.AddWithValue("@rate", amount);
                    command.Parameters.AddWithValue("@amount", amount);
                    command.Parameters.AddWithValue("@po_number", "");
                    command.Parameters.AddWithValue("@svc_start", arDate);
                    command.Parameters.AddWithValue("@svc_end", arDate);
                    command.Parameters.AddWithValue("@job_install_id", 1);
                    command.Parameters.AddWithValue("@job_equipment_id", 1);
                    command.Parameters.AddWithValue("@job_recurring_id", 1);
                    command.Parameters.AddWithValue("@warehouse_code", "");
                    command.Parameters.AddWithValue("@master_item_code", "");
                    command.Parameters.AddWithValue("@customer_system_id", 1);
                    command.Parameters.AddWithValue("@monthly_royalty", 0);
                    command.Parameters.AddWithValue("@royalty_amount", 0);
                    command.Parameters.AddWithValue("@salesperson_code", "");
                    command.Parameters.AddWithValue("@vendor_code", "");
                    command.Parameters.AddWithValue("@royalty_start_date", arDate);
                    command.Parameters.AddWithValue("@royalty_end_date", arDate);
                    command.Parameters.AddWithValue("@royalty_debit_acct", "");
                    command.Parameters.AddWithValue("@royalty_credit_acct", "");
                    command.Parameters.AddWithValue("@deferred_royalty", "N");
                    command.Parameters.AddWithValue("@post_to_gl", "Y");
                    command.Parameters.AddWithValue("@memo", "");
                    command.Parameters.AddWithValue("@custom_text1", "");
                    command.Parameters.AddWithValue("@custom_text2", "");
                    command.Parameters.AddWithValue("@invoice_complete", "Y");
                    command.Parameters.AddWithValue("@bill_cycle", "M");
                    command.Parameters.AddWithValue("@cycle_amount", amount);
                    command.Parameters.AddWithValue("@service_ticket_id", 1);
                    command.Parameters.AddWithValue("@tax_exempt", "Y");

                    command.Parameters.Add("@invoice_item_id", SqlDbType.Int).Direction = ParameterDirection.Output;
                    // CommandType is set after the parameters but before execution, which is all
                    // the call needs.
                    command.CommandType = CommandType.StoredProcedure;
                    command.ExecuteNonQuery();
                    return (int)(command.Parameters["@invoice_item_id"].Value ?? 0);
                }
            }
            catch (Exception ex)
            {
                SedonaEftExceptions.TryEmailError(ex, "", false);
                throw new Exception("Error in InvoiceHelper.CreateInvoiceItem", ex);
            }
        }

        /// <summary>
        /// Asks Invoice_Next for the next invoice number through an output parameter, inside the
        /// caller's transaction; CreateChargebackInvoice calls it first.
        /// </summary>
        internal int GetNextInvoiceNumber()
        {
            using (var command = new SqlCommand("Invoice_Next", Connection, Transaction))
            {
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add("@invoice", SqlDbType.Int).Direction = ParameterDirection.Output;

                command.ExecuteNonQuery();
                return (int)(command.Parameters["@invoice"].Value ?? 0);
            }
        }

        /// <summary>
        /// Returns the id of the customer's primary bill, or 1 when the customer or a primary bill
        /// is not found. If there are several primary bills, the first row the server returns wins,
        /// because the query has no ordering.
        /// </summary>
        private int _GetCustomerBillId(string customerNumber)
        {
            var sql = @"SELECT cb.Customer_Bill_Id 
FROM dbo.AR_Customer_Bill cb 
INNER JOIN dbo.AR_Customer cu ON cu.Customer_Id = cb.Customer_Id 
WHERE cu.Customer_Number = @Customer_Number AND (cb.Is_Primary = 'Y')";

            using (var command = new SqlCommand(sql, Connection, Transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                command.Parameters.AddWithValue("@Customer_Number", customerNumber);

                // Disposing the reader before returning frees the shared connection for the next
                // command, since a connection can hold only one open reader unless multiple active
                // result sets are enabled.
                using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                    if (i.Read())
                    {
                        return i.GetInt32(0);
                    }
            }

            return 1;
        }

        /// <summary>
        /// Picks one site for the customer and returns 1 when no row is found; because of the inner
        /// join on a primary bill, a customer without a primary bill also gets 1.
        /// </summary>
        private int _GetCustomerSiteId(string customerNumber)
        {
            // The ordering sorts sites first by Inactive, then puts those on the primary bill
            // before the rest, then takes the lowest site id; with equal Inactive values, site 4
            // on the primary bill beats site 2 on another bill.
            var sql = @"SELECT TOP 1 s.Customer_Site_Id 
FROM dbo.AR_Customer_Site s 
INNER JOIN dbo.AR_Customer cu ON s.Customer_Id = cu.Customer_Id AND cu.Customer_Number = @Customer_Number 
INNER JOIN dbo.AR_Customer_Bill cb ON s.Customer_Id = cb.Customer_Id AND (cb.Is_Primary = 'Y') 
ORDER BY s.Inactive, (CASE WHEN s.Customer_Bill_Id = cb.Customer_Bill_Id THEN 0 ELSE 1 END), s.Customer_Site_Id";

            using (var command = new SqlCommand(sql, Connection, Transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                command.Parameters.AddWithValue("@Customer_Number", customerNumber);

                using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                    if (i.Read())
                    {
                        return i.GetInt32(0);
                    }
            }

            return 1;
        }

        /// <summary>
        /// Returns the code of the customer's branch; a blank customer number skips the query, and
        /// both that case and a customer with no branch give "N/A".
        /// </summary>
        private string _GetBranchCode(string customerNumber)
        {
            if (!string.IsNullOrWhiteSpace(customerNumber))
            {
                var sql = @"SELECT br.Branch_Id, br.Branch_Code, br.[Description]
FROM dbo.AR_Branch br INNER JOIN dbo.AR_Customer cu ON cu.Branch_Id = br.Branch_Id
WHERE cu.Customer_Number = @Customer_Number";

                using (var command = new SqlCommand(sql, Connection, Transaction))
                {
                    command.CommandType = CommandType.Text;
                    command.CommandTimeout = 0;

                    command.Parameters.AddWithValue("@Customer_Number", customerNumber);

                    using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                        if (i.Read())
                        {
                            // Column 1 holds the code, between the id and the description that the
                            // query also selects.
                            return i.GetString(1); //Branch_Code
                        }
                }
            }

            return "N/A";
        }

        /// <summary>
        /// Null when the receivables setup has no matching account row, which
        /// CreateChargebackInvoice turns into an exception.
        /// </summary>
        private string _GetAccountCode()
        {
            return GetDefautARAccount()?.Code;
        }

        /// <summary>
        /// Category code of the given item, or "N/A" when the item or its category is not found.
        /// </summary>
        private string _GetItemCategoryCode(string itemCode)
        {
            var sql = @"SELECT c.Category_Code 
FROM dbo.AR_Item i INNER JOIN dbo.AR_Category c ON i.Category_Id = c.Category_Id
WHERE i.Item_Code = @item_code;";

            using (var command = new SqlCommand(sql, Connection, Transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                command.Parameters.AddWithValue("@item_code", itemCode);

                using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                    if (i.Read())
                    {
                        return i.GetString(0) ?? "N/A";
                    }
            }

            return "N/A";
        }

        /// <summary>
        /// Joins the processing setup's returned-payment item code to the item table. The query has
        /// no WHERE clause, so the first joined row is used, and null is returned when no item
        /// matches, which makes the caller throw.
        /// </summary>
        private LookupItem GetReturnPaymentItem()
        {
            var sql = @"SELECT i.Item_Id, i.Item_Code, i.[Description] 
FROM dbo.AR_Item i INNER JOIN dbo.AR_Setup_Processing s ON s.Returned_Payment_Invoice_Item_Code = i.Item_Code";

            using (var command = new SqlCommand(sql, Connection, Transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                    if (i.Read())
                    {
                        return new LookupItem(
                            i.GetInt32(0)
                            , i.GetString(1)
                            , i.GetString(2)
                        );
                    }
            }

            return null;
        }

        /// <summary>
        /// Same pattern for the returned-payment invoice description: the setup's description code
        /// is joined to the description table, and the first row or null is returned.
        /// </summary>
        private LookupItem GetReturnPaymentDescription()
        {
            var sql = @"SELECT i.Inv_Desc_ID, i.Inv_Desc_Code, i.[Description] 
FROM dbo.AR_Invoice_Description i INNER JOIN dbo.AR_Setup_Processing s ON s.Returned_Payment_Invoice_Desc_Code = i.Inv_Desc_Code";

            using (var command = new SqlCommand(sql, Connection, Transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                    if (i.Read())
                    {
                        return new LookupItem(
                            i.GetInt32(0)
                            , i.GetString(1)
                            , i.GetString(2)
                        );
                    }
            }

            return null;
        }

        /// <summary>
        /// Default terms from the receivables setup defaults, returned as the first joined row or
        /// null; CreateChargebackInvoice throws on null.
        /// </summary>
        private LookupItem GetDefaultTerms()
        {
            var sql = @"SELECT tr.Term_Id, tr.Term_Code, tr.[Description] 
FROM dbo.AR_Setup_Defaults sd INNER JOIN dbo.AR_Term tr ON sd.Term_Id = tr.Term_Id";

            using (var command = new SqlCommand(sql, Connection, Transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                    if (i.Read())
                    {
                        return new LookupItem(
                            i.GetInt32(0)
                            , i.GetString(1)
                            , i.GetString(2)
                        );
                    }
            }

            return null;
        }

        /// <summary>
        /// Receivables account from the GL setup, matched on the account id and returned as the
        /// first joined row or null.
        /// </summary>
        private LookupItem GetDefautARAccount()
        {
            var sql = @"SELECT gl.Account_Id, gl.Account_Code, gl.[Description] 
FROM dbo.AR_Setup_GL sg INNER JOIN dbo.GL_Account gl ON sg.AR_Id = gl.Account_Id";

            using (var command = new SqlCommand(sql, Connection, Transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                using (IDataReader i = command.ExecuteReader(CommandBehavior.SingleRow))
                    if (i.Read())
                    {
                        return new LookupItem(
                            i.GetInt32(0)
                            , i.GetString(1)
                            , i.GetString(2)
                        );
                    }
            }

            return null;
        }
    }
}

/*
 * Runs the customer-facing payment operations: storing and deleting cards and bank accounts,
 * charging or refunding, and capturing authorized transactions. Each one works against the
 * processor that GetCustomerProcessor builds from the customer's merchant record. Processor calls
 * are paired with data-layer handlers and direct SQL, all opened per call from the stored
 * connection string. Charge and capture calls first run TestForPaymentIssues, which needs the
 * module flag and an open accounting period for today. A successful result is written to a
 * transaction row, posted to the ledger for the customer's branch and settled when the processor
 * settles immediately; captures also lock the new row while updating it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using PaymentProcessing.Data;
using PaymentProcessing.Data.GeneralLedger;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.DataServices;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing
{
    /// <summary>
    /// Holds no state beyond the two readonly strings, so calls do not share anything. Handlers,
    /// processors and SQL connections are all created inside each call.
    /// </summary>
    public class PaymentClient : IPaymentsClient
    {
        /// <summary>
        /// Connection string passed to every handler, data service, posting run and direct SQL
        /// query in this class.
        /// </summary>
        private readonly string _ConnectionString;
        /// <summary>
        /// User name handed to handlers and used as the audit user when a transaction has none.
        /// When it is null, the payment paths fall back to the fixed default name.
        /// </summary>
        private readonly string _SedonaUser;

        /// <summary>
        /// Uses the fixed default name as the audit user.
        /// </summary>
        public PaymentClient(string connectionString)
        {
            _ConnectionString = connectionString;
            _SedonaUser = "SedonaEFT";
        }

        /// <summary>
        /// Lets the caller choose the audit user. A null here is tolerated by the payment paths,
        /// which fall back to the default name.
        /// </summary>
        public PaymentClient(string connectionString, string sedonaUser)
        {
            _ConnectionString = connectionString;
            _SedonaUser = sedonaUser;
        }


        /// <summary>
        /// Takes a raw card number. The card type is detected from it and the last four characters
        /// are kept; then the number is encrypted onto the record. The core overload needs an
        /// encrypted number or a token, and this overload supplies no token, so the card is
        /// tokenized there. A null security code becomes an empty string.
        /// </summary>
        public CreditCardInfo AddCreditCard(string customerNumber, string accountName, 
                                            string accountNumber, string expirationMonth, string expirationYear, 
                                            string securityCode, string address, string postalCode)
        {
            var info = new CreditCardInfo()
            {
                CustomerNumber = customerNumber,
                AccountName = accountName,
                ExpirationMonth = expirationMonth,
                ExpirationYear = expirationYear,
                SecurityCode = securityCode ?? String.Empty,
                Address = address,
                PostalCode = postalCode,
                CardType = CreditCardInfo.CreditCardType(accountNumber), 
                LastFourDigits = accountNumber.Right(4),
            };
            info.Encrypt(accountNumber);
            return AddCreditCard(info);
        }

        /// <summary>
        /// Takes an already tokenized card, so no number is encrypted. The core overload sees the
        /// token and skips the processor tokenization call.
        /// </summary>
        public CreditCardInfo AddCreditCard(string customerNumber, string accountName, 
                                            string token, string lastFourDigits, 
                                            string expirationMonth, string expirationYear,
                                            string securityCode, string address, string postalCode, string cardType)
        {
            var info = new CreditCardInfo()
            {
                CustomerNumber = customerNumber,
                AccountName = accountName,
                ExpirationMonth = expirationMonth,
                ExpirationYear = expirationYear,
                SecurityCode = securityCode ?? String.Empty,
                Address = address,
                PostalCode = postalCode,
                CardType = cardType, 
                LastFourDigits = lastFourDigits,
                Token = token,
            };
            return AddCreditCard(info);
        }

        /// <summary>
        /// Validates the record, fills the card type and payment method defaults, tokenizes through
        /// the customer's processor when no token is present, then stores the record. All argument
        /// checks run before any database or processor call. A failed tokenization throws
        /// SedonaEftException before anything is saved. Example: a record with an encrypted number,
        /// no token and no payment method gets the merchant's card posting method, is tokenized,
        /// then saved with EncryptedNumber emptied.
        /// </summary>
        public CreditCardInfo AddCreditCard(CreditCardInfo info)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (String.IsNullOrWhiteSpace(info.CustomerNumber))
                throw new ArgumentException("Invalid CustomerNumber.");
            if (String.IsNullOrWhiteSpace(info.AccountName))
                throw new ArgumentException("Invalid AcccountName.");
            if (String.IsNullOrWhiteSpace(info.EncryptedNumber) && String.IsNullOrWhiteSpace(info.Token))
                throw new ArgumentException("Card number or Token required.");

            var processor = GetCustomerProcessor(info.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            var handler = new CreditCardHandler(_ConnectionString, _SedonaUser);
            // Card type detection decrypts the stored number, so when CardType is blank this step
            // relies on EncryptedNumber.
            if (String.IsNullOrWhiteSpace(info.CardType))
                info.CardType = CreditCardInfo.CreditCardType(info.Decrypt());
            // The default payment method comes from the merchant's card posting settings. The cast
            // expects the processor's info to be a MerchantInfo.
            if (String.IsNullOrWhiteSpace(info.PaymentMethod))
                info.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).CCPosting.PaymentMethod;

            if (String.IsNullOrWhiteSpace(info.Token))
            { // if no tokenization already provided, get it
                var result = processor.TokenizeAccount(info);
                if (!result.IsSuccess)
                    throw new SedonaEftException(result.Message);
            }

            // The encrypted number is cleared on both the supplied-token and tokenized paths, so
            // the saved record never carries it. MerchantId is likewise set in both cases.
            info.EncryptedNumber = String.Empty;
            info.MerchantId = processor.ProcessorInfo.MerchantId;
            handler.Add(info);

            return info;
        }
        
        /// <summary>
        /// Read-only listing of a customer's stored cards. The handler is given a null user, and
        /// only its query is called on it.
        /// </summary>
        public IList<CreditCardInfo> GetCustomerCards(string customerNumber)
        {
            var handler = new CreditCardHandler(_ConnectionString, null);
            return handler.GetCustomerCards(customerNumber);
        }

        /// <summary>
        /// Returns whatever the handler's Fetch gives for the id. DeleteCreditCard(int) treats a
        /// null result as a missing record.
        /// </summary>
        public CreditCardInfo GetCreditCardInfo(int id)
        {
            var handler = new CreditCardHandler(_ConnectionString, null);
            return handler.Fetch(id);
        }



        /// <summary>
        /// Raw bank account path. Each argument must be non-blank; a blank one throws
        /// ArgumentNullException naming it. The last four characters of the account number are
        /// kept, the routing number becomes BankCode, and the number is encrypted before the core
        /// overload runs.
        /// </summary>
        public BankPaymentInfo AddBank(string customerNumber, string accountName, string accountNumber, string routingNumber, 
                                       BankAccountType type)
        {
            if (String.IsNullOrWhiteSpace(customerNumber))
                throw new ArgumentNullException("customerNumber");
            if (String.IsNullOrWhiteSpace(accountName))
                throw new ArgumentNullException("accountName");
            if (String.IsNullOrWhiteSpace(accountNumber))
                throw new ArgumentNullException("accountNumber");
            if (String.IsNullOrWhiteSpace(routingNumber))
                throw new ArgumentNullException("routingNumber");

            var info = new BankPaymentInfo()
            {
                CustomerNumber = customerNumber, 
                AccountName = accountName,
                AccountType = type, 
                LastFourDigits = accountNumber.Right(4),
                BankCode = routingNumber,
            };
            info.Encrypt(accountNumber);
            return AddBank(info);
        }

        /// <summary>
        /// Pre-tokenized bank path. It runs the same checks as the raw overload, except for the
        /// account number, which is absent here. The token and last four digits are taken as given.
        /// </summary>
        public BankPaymentInfo AddBank(string customerNumber, string accountName, 
                                       string token, string lastFourDigits, string routingNumber, 
                                       BankAccountType type)
        {
            if (String.IsNullOrWhiteSpace(customerNumber))
                throw new ArgumentNullException("customerNumber");
            if (String.IsNullOrWhiteSpace(accountName))
                throw new ArgumentNullException("accountName");
            if (String.IsNullOrWhiteSpace(routingNumber))
                throw new ArgumentNullException("routingNumber");

            var info = new BankPaymentInfo()
            {
                CustomerNumber = customerNumber, 
                AccountName = accountName,
                AccountType = type, 
                LastFourDigits = lastFourDigits,
                Token = token,
                BankCode = routingNumber,
            };
            return AddBank(info);
        }

        /// <summary>
        /// Validates the record, confirms the routing number through the bank handler, defaults the
        /// payment method from the merchant's ACH posting settings, tokenizes if needed and stores
        /// the record. The steps run in that order, so an unknown routing number is rejected before
        /// any processor call. A failed tokenization throws SedonaEftException and nothing is
        /// stored.
        /// </summary>
        public BankPaymentInfo AddBank(BankPaymentInfo info)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (String.IsNullOrWhiteSpace(info.CustomerNumber))
                throw new ArgumentException("Invalid CustomerNumber.");
            if (String.IsNullOrWhiteSpace(info.AccountName))
                throw new ArgumentException("Invalid AcccountName.");
            if (String.IsNullOrWhiteSpace(info.BankCode))
                throw new ArgumentException("Invalid BankCode.");

            var processor = GetCustomerProcessor(info.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            var handler = new BankHandler(_ConnectionString, _SedonaUser);
            // VerifyBank is given the routing number. A false result is reported with the same
            // message as a blank BankCode.
            if (!handler.VerifyBank(info.BankCode))
                throw new ArgumentException("Invalid BankCode.");
            if (String.IsNullOrWhiteSpace(info.PaymentMethod))
                info.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).ACHPosting.PaymentMethod;

            if (String.IsNullOrWhiteSpace(info.Token))
            { // if no tokenization already provided, get it
                var result = processor.TokenizeAccount(info);
                // MerchantId is only set when this method does the tokenizing. A supplied token is
                // saved with whatever MerchantId the record already had.
                if (result.IsSuccess)
                {
                    info.EncryptedNumber = String.Empty;
                    info.MerchantId = processor.ProcessorInfo.MerchantId;
                    handler.Add(info);
                }
                else
                    throw new SedonaEftException(result.Message);
            }
            else
            {
                // The encrypted number is cleared on this path too, so neither branch stores it.
                info.EncryptedNumber = String.Empty;
                handler.Add(info);
            }
            return info;
        }
        
        /// <summary>
        /// Read-only listing of a customer's bank records through a handler with a null user.
        /// </summary>
        public IList<BankPaymentInfo> GetCustomerBanks(string customerNumber)
        {
            var handler = new BankHandler(_ConnectionString, null);
            return handler.GetCustomerBanks(customerNumber);
        }

        /// <summary>
        /// Returns the handler's Fetch result. DeleteBank(int) treats a null here as no matching
        /// record.
        /// </summary>
        public BankPaymentInfo GetBankPaymentInfo(int id)
        {
            var handler = new BankHandler(_ConnectionString, null);
            return handler.Fetch(id);
        }


        /// <summary>
        /// Wraps a PaymentInfo in a new Transaction that carries the payer's customer number, then
        /// charges it against the invoice list.
        /// </summary>
        public Transaction MakePayment(PaymentInfo payer, IList<IPaymentInvoice> invoices)
        {
            Transaction returnTrans = new Transaction();
            returnTrans.PaymentInfo = payer;
            returnTrans.CustomerNumber = payer.CustomerNumber;
            return MakePayment(returnTrans, invoices);
        }

        /// <summary>
        /// Charges one or more invoices in a single sale. The availability check runs first. The
        /// transaction row and its invoice links are written before the processor is called, and
        /// the response and submitted status are recorded next. Only a successful result is posted
        /// and possibly settled; a failed result throws SedonaEftException after its response has
        /// been recorded.
        /// </summary>
        public Transaction MakePayment(Transaction trans, IList<IPaymentInvoice> invoices)
        {
            // The availability check runs before argument validation, so even a null trans first
            // triggers the setup and accounting-period queries.
            var exc = TestForPaymentIssues();
            if (exc != null) throw exc;

            if (trans == null) throw new ArgumentNullException("trans");
            if (trans.PaymentInfo == null) throw new ArgumentNullException("info");
            if (String.IsNullOrWhiteSpace(trans.PaymentInfo.CustomerNumber))
                throw new ArgumentException("Invalid CustomerNumber.");

            var processor = GetCustomerProcessor(trans.PaymentInfo.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            var handler = new TransactionHandler(_ConnectionString);

            // Invoice payments are always recorded as sales here, whatever IsCredit says.
            trans.IsSale = true;

            // One invoice copies its number, amount, tax and order number directly. Any other
            // count takes the else branch: InvoiceNumber 0, summed amounts and OrderNumber from
            // the first invoice. Example: invoices 1001 at 100.00 and 1002 at 50.25 give Amount
            // 150.25, InvoiceNumber 0 and OrderNumber "1001". An empty list sums to zero and then
            // throws when invoices[0] is read.
            if (invoices.Count == 1) // single invoice sale
            {
                trans.InvoiceNumber = invoices[0].InvoiceNumber;
                trans.Amount = invoices[0].PaymentAmount;
                // An existing description is kept. Only null is replaced, so an empty string stays
                // empty.
                if (trans.Description == null)
                    trans.Description = String.Format("Invoice {0}", invoices[0].InvoiceNumber);
                trans.TaxAmount = invoices[0].TaxAmount;
                trans.OrderNumber = invoices[0].InvoiceNumber.ToString();
                trans.ProcurementCode = trans.PaymentInfo.ProcurementCode;
            }
            else  // multiple invoice sale
            {
                trans.InvoiceNumber = 0;
                trans.Amount = invoices.Sum(i => i.PaymentAmount);
                if (trans.Description == null)
                    trans.Description = "Multiple Invoices";
                trans.TaxAmount = invoices.Sum(i => i.TaxAmount);
                trans.OrderNumber = invoices[0].InvoiceNumber.ToString();
                trans.ProcurementCode = trans.PaymentInfo.ProcurementCode;
            }

            // The type is set to Invoice even when the caller gave another DetailType.
            trans.TypeUIAM = DetailType.Invoice;

            // The default payment method follows the payment kind: card payments use the
            // merchant's CC posting setting and bank payments the ACH posting setting.
            if (String.IsNullOrWhiteSpace(trans.PaymentInfo.PaymentMethod))
            {
                if (trans.PaymentInfo.IsCreditCard)
                    trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).CCPosting.PaymentMethod;
                else
                    trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).ACHPosting.PaymentMethod;
            }
            // The audit user is recorded on the row and passed to posting. It defaults to the
            // configured user, or to the fixed name when that is null.
            if (String.IsNullOrWhiteSpace(trans.AuditUser))
                trans.AuditUser = _SedonaUser ?? "SedonaEFT";
            trans.MerchantId = processor.ProcessorInfo.MerchantId;

            // The invoice links below use trans.Id, so they must follow Add. Each invoice gets one
            // link with its own payment amount.
            handler.Add(trans);
            foreach (var inv in invoices)
                handler.AddAchInvoice(trans.Id, inv.InvoiceNumber, inv.PaymentAmount);

            // The processor call comes after the rows exist, so the response can be written back
            // onto them whatever the outcome.
            var result = processor.ProcessTransaction(trans);

            // Card payments record last four digits and expiry. Bank payments pass empty strings
            // for those three fields.
            if (trans.PaymentInfo.IsCreditCard)
                handler.UpdateTransactionResponse(trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                                                  trans.PaymentInfo.LastFourDigits, trans.PaymentInfo.ExpirationMonth, trans.PaymentInfo.ExpirationYear);
            else
                handler.UpdateTransactionResponse(trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                                                  String.Empty, String.Empty, String.Empty);

            // A01 is the only approved response code here: A01 gives "APPROVED", any other code
            // gives "REJECTED".
            string transStatus = result.ResponseCode == "A01" ? "APPROVED" : "REJECTED";
            // Marks the row submitted with the processor's transaction id, the status derived
            // above and the processor message, before success is checked.
            handler.UpdateTransactionSubmitted(trans.Id, "Y", result.TransactionId, transStatus, result.Message);

            // Only a successful result is posted. Otherwise the method throws with the processor
            // message, and no undo step runs for the rows written above.
            if (result.IsSuccess)
            {
                LookupItem branchInfo = GetBranchInfo(trans.CustomerNumber);
                TransactionGroup group = (trans.PaymentInfo.IsCreditCard) ? TransactionGroup.CreditCards : TransactionGroup.ACH;
                // Posting uses today's date and the branch of the customer on the transaction.
                // Card payments post to the CreditCards group and bank payments to the ACH group.
                var posting = new PostPayments(trans.AuditUser, _ConnectionString, branchInfo.Code, processor.ProcessorInfo.MerchantId, group,
                                               true, DateTime.Today.Date, "Posting EFT Payment");
                // Posting problems are logged but do not stop the payment here. The capture paths,
                // by contrast, throw on them.
                var posted = posting.DoPosting(trans);
                if (posted.HasProblems)
                    LogPostingProblems(posted, "DoPosting error in MakePayment with invoice list");

                // might have already been updated - use AND condition to make sure only one update is done
                if (result.ImmediateSettlement)
                {
                    // The settlement date comes from the processor, or is today when it gives
                    // none. The pending-EFT flag for this ACH id is then cleared.
                    handler.UpdateTransactionSettled(trans.Id, (result.SettlementDate ?? DateTime.Today));
                    var dataService = new TransactionDataService(_ConnectionString);
                    dataService.UpdateHasPendingEftByAchId(trans.Id, false);
                }
            }
            else
                throw new SedonaEftException(result.Message);

            return trans;
        }

        /// <summary>
        /// Builds a single-purpose transaction from a type and a reference string. AdvancedDeposit
        /// and Miscellaneous need a non-null reference (job number or account), and UnappliedCash
        /// ignores it. Invoice parses the reference as an invoice number and goes to the
        /// invoice-list overload. Any other type throws ArgumentOutOfRangeException.
        /// </summary>
        public Transaction MakePayment(PaymentInfo payer, decimal amount, DetailType type, string reference)
        {
            Transaction returnTrans = new Transaction();
            returnTrans.PaymentInfo = payer;
            returnTrans.CustomerNumber = payer.CustomerNumber;
            returnTrans.TypeUIAM = type;
            switch (type)
            {
                case DetailType.AdvancedDeposit:
                    returnTrans.JobNumber = reference ?? throw new ArgumentNullException("reference");
                    returnTrans.Description = "Advanced Deposit: " + returnTrans.JobNumber;
                    returnTrans.Amount = amount;
                    break;

                case DetailType.Invoice:
                    returnTrans.Amount = amount;
                    var invoices = new List<IPaymentInvoice>();
                    try
                    {
                        // Any parse failure, including a null or non-numeric reference, is
                        // rethrown as ArgumentOutOfRangeException on reference, with the original
                        // as inner exception. Example: "1042" with amount 75 becomes one invoice
                        // payment of 75 against invoice 1042, whose description later becomes
                        // "Invoice 1042".
                        int inv = int.Parse(reference);
                        var ip = new InvoicePayment() { InvoiceNumber = inv, PaymentAmount = amount};
                        invoices.Add(ip);
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentOutOfRangeException("reference", e);
                    }
                    return MakePayment(returnTrans, invoices);

                case DetailType.Miscellaneous:
                    returnTrans.MiscellaneousAccount = reference ?? throw new ArgumentNullException("reference");
                    returnTrans.Description = "Miscellaneous";
                    returnTrans.Amount = amount;
                    break;

                // UnappliedCash needs no reference and uses the same description as Miscellaneous.
                case DetailType.UnappliedCash:
                    returnTrans.Description = "Miscellaneous";
                    returnTrans.Amount = amount;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("type");
            }
            // Non-invoice types go to the single-transaction overload.
            return MakePayment(returnTrans);
        }

        /// <summary>
        /// Charges or refunds a transaction that is not tied to an invoice list. An Invoice-type
        /// transaction is turned into a one-item list from its own InvoiceNumber and Amount and
        /// sent to the invoice overload. Otherwise the row is added and the processor is called.
        /// The response is recorded only when it carries a response type and code; a result without
        /// them throws.
        /// </summary>
        public Transaction MakePayment(Transaction trans)
        {
            var exc = TestForPaymentIssues();
            if (exc != null) throw exc;

            if (trans == null) throw new ArgumentNullException("trans");
            // This redirect happens before the PaymentInfo checks below, so for invoices the
            // invoice overload does that validation.
            if (trans.TypeUIAM == DetailType.Invoice)
            {
                var invoices = new List<IPaymentInvoice>();
                var ip = new InvoicePayment() { InvoiceNumber = trans.InvoiceNumber, PaymentAmount = trans.Amount};
                invoices.Add(ip);
                return MakePayment(trans, invoices);
            }
            if (trans.PaymentInfo == null) throw new ArgumentNullException("info");
            if (String.IsNullOrWhiteSpace(trans.PaymentInfo.CustomerNumber))
                throw new ArgumentException("Invalid CustomerNumber.");

            var processor = GetCustomerProcessor(trans.PaymentInfo.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            var handler = new TransactionHandler(_ConnectionString);
            // IsSale is set only for non-credit transactions. A credit keeps IsSale as the caller
            // set it.
            if (!trans.IsCredit)
                trans.IsSale = true;

            if (String.IsNullOrWhiteSpace(trans.PaymentInfo.PaymentMethod))
            {
                if (trans.PaymentInfo.IsCreditCard)
                    trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).CCPosting.PaymentMethod;
                else
                    trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).ACHPosting.PaymentMethod;
            }
            if (String.IsNullOrWhiteSpace(trans.AuditUser))
                trans.AuditUser = _SedonaUser ?? "SedonaEFT";
            trans.MerchantId = processor.ProcessorInfo.MerchantId;

            handler.Add(trans);

            var result = processor.ProcessTransaction(trans);
            // A result must carry a non-empty response type and a non-null response code to be
            // recorded. Otherwise nothing is written back and SedonaEftException is thrown with
            // the result message.
            if (result.ResponseType != null && result.ResponseType.Length > 0 && result.ResponseCode != null)
            {
                if (trans.PaymentInfo.IsCreditCard)
                    handler.UpdateTransactionResponse(trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                                                  trans.PaymentInfo.LastFourDigits, trans.PaymentInfo.ExpirationMonth, trans.PaymentInfo.ExpirationYear);
                else
                    handler.UpdateTransactionResponse(trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                                                  String.Empty, String.Empty, String.Empty);

                // A01 maps to REFUNDED for credits and APPROVED for sales. Any other code is
                // REJECTED.
                string transStatus = result.ResponseCode == "A01" ? trans.IsCredit ? "REFUNDED" : "APPROVED" : "REJECTED";
                handler.UpdateTransactionSubmitted(trans.Id, "Y", result.TransactionId, transStatus, result.Message);

                if (result.IsSuccess)
                {
                    LookupItem branchInfo = GetBranchInfo(trans.CustomerNumber);
                    TransactionGroup group = (trans.PaymentInfo.IsCreditCard) ? TransactionGroup.CreditCards : TransactionGroup.ACH;
                    var posting = new PostPayments(trans.AuditUser, _ConnectionString, branchInfo.Code, processor.ProcessorInfo.MerchantId, group,
                                                   true, DateTime.Today.Date, "Posting EFT Payment");
                    // As in the invoice overload, posting problems are only logged here.
                    var posted = posting.DoPosting(trans);
                    if (posted.HasProblems)
                        LogPostingProblems(posted, "DoPosting error in MakePayment");

                    // might have already been updated - use AND condition to make sure only one update is done
                    if (result.ImmediateSettlement)
                    {
                        handler.UpdateTransactionSettled(trans.Id, (result.SettlementDate ?? DateTime.Today));
                        var dataService = new TransactionDataService(_ConnectionString);
                        dataService.UpdateHasPendingEftByAchId(trans.Id, false);
                    }
                }
                else
                    throw new SedonaEftException(result.Message);
            }
            else
                throw new SedonaEftException(result.Message);

            return trans;
        }

        /// <summary>
        /// Removes the card from the processor when the processor supports that, then deletes the
        /// stored record. Any processor-side exception is swallowed, so the local delete runs once
        /// a processor resolves. A customer that does not resolve to a valid processor throws
        /// before anything is deleted.
        /// </summary>
        public void DeleteCreditCard(CreditCardInfo info)
        {
            var processor = GetCustomerProcessor(info.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            var handler = new CreditCardHandler(_ConnectionString, _SedonaUser);

            try
            { // we really don't care if the customer account deletion failed - we'll just deleted the record
                if (processor.CanDeleteCreditCards)
                    processor.DeletePaymentInfo(info);
            }
            catch { }

            handler.Delete(info);
        }

        /// <summary>
        /// Loads the record by id first. A missing record throws SedonaEftException before the
        /// processor is involved.
        /// </summary>
        public void DeleteCreditCard(int id)
        {
            var handler = new CreditCardHandler(_ConnectionString, _SedonaUser);
            CreditCardInfo info = handler.Fetch(id);
            if (info == null)
                throw new SedonaEftException("No record matching Id found.");

            DeleteCreditCard(info);
        }

        /// <summary>
        /// Same sequence as card deletion, including swallowing processor errors. The processor's
        /// CanDeleteCreditCards flag also gates bank removal.
        /// </summary>
        public void DeleteBank(BankPaymentInfo info)
        {
            var processor = GetCustomerProcessor(info.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            var handler = new BankHandler(_ConnectionString, _SedonaUser);

            try
            { // we really don't care if the customer account deletion failed - we'll just deleted the record
                if (processor.CanDeleteCreditCards)
                    processor.DeletePaymentInfo(info);
            }
            catch { }

            handler.Delete(info);
        }

        /// <summary>
        /// Loads the record by id and throws SedonaEftException when nothing matches.
        /// </summary>
        public void DeleteBank(int id)
        {
            var handler = new BankHandler(_ConnectionString, _SedonaUser);
            BankPaymentInfo info = handler.Fetch(id);
            if (info == null)
                throw new SedonaEftException("No record matching Id found.");

            DeleteBank(info);
        }


        /// <summary>
        /// Uses the same two checks as TestForPaymentIssues, and both must pass. Database errors
        /// from them propagate to the caller instead of being wrapped.
        /// </summary>
        public bool PaymentsEnabled()
        {
            // Conditions under which Payments should be enabled
            if (!UseNewEFT())
                return false;
            if (!ConfirmAccountingPeriod())
                return false;

            // meet all - payments are enabled
            return true;
        }
        /// <summary>
        /// Returns, rather than throws, the reason payments are unavailable, so callers throw it
        /// themselves; null means both checks passed. A disabled module gives
        /// InvalidOperationException and a closed period gives AccountPeriodClosedException. Any
        /// error while checking is wrapped in SedonaEftException.
        /// </summary>
        private Exception TestForPaymentIssues()
        {
            try
            {
                if (!UseNewEFT())
                    return new InvalidOperationException("Payment processing is unavailable.");
                if (!ConfirmAccountingPeriod())
                    return new AccountPeriodClosedException();
            }
            catch (Exception e)
            {
                return new SedonaEftException("Payment processing is unavailable.", e);
            }
            return null;
        }

        /// <summary>
        /// Reads the module flag from setup row 1. ISNULL turns a null column into 'N', and a
        /// missing row makes ExecuteScalar return null. Both compare unequal to "Y", so only an
        /// exact uppercase Y enables payments.
        /// </summary>
        private bool UseNewEFT()
        {
            using (var connection = new SqlConnection(_ConnectionString))
            {
                connection.Open();
                using (var cmd = new SqlCommand("SELECT ISNULL(Use_EFT_API, 'N') FROM dbo.SS_Setup_Modules WHERE Setup_Id = 1;", connection))
                {
                    cmd.CommandType = CommandType.Text;
                    if ((string)cmd.ExecuteScalar() != "Y")
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the period handler whether posting is allowed for today's date. The answer is
        /// fetched on every call.
        /// </summary>
        private bool ConfirmAccountingPeriod()
        {
            var period = new AccountPeriodHandler(_ConnectionString, _SedonaUser);
            if (period.PostingEnabled(DateTime.Today))
                return true;
            return false;
        }

        /// <summary>
        /// Finds or creates a Customer Account token for the given customer.
        /// </summary>
        /// <remarks>
        /// <para>Primarily used to retrieve customer token for linking saved payment device.</para>
        /// 
        /// <para>Only returns tokens for processors that support direct linking of accounts.</para>
        /// </remarks>
        public string GetCustomerToken(string customerNumber)
        {
            var processor = GetCustomerProcessor(customerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            // Processors without customer support return null at once, before any database lookup.
            if (!processor.SupportsCustomer)
                return null; // no account support for this processor

            var handler = new CustomerBillingHandler(_ConnectionString, _SedonaUser);

            // Tokens are stored per customer and per processor token scope, so a processor with a
            // different scope does not reuse another scope's token.
            string token = handler.GetCustomerToken(customerNumber, processor.CustomerTokenScope);
            if (token == null)
            {
                var billTo = handler.GetPrimaryBilling(customerNumber);
                // The processor is asked to find or create the customer only when no token is
                // stored, using the primary billing record. A successful token is saved for later
                // calls. A failed result leaves the method returning null.
                var result = processor.FindOrCreateCustomer(customerNumber, billTo);
                if (result.IsSuccess)
                {
                    token = result.Paymethod_Token;
                    handler.SetCustomerToken(customerNumber, processor.CustomerTokenScope, token);
                }
            }
            return token;
        }

        /// <summary>
        /// Makes sure a processor-side customer exists and links the given payment-method token to
        /// it. The link call happens only on the path that creates a new customer. When a token is
        /// already stored, or creation fails, the method returns without linking. Unlike
        /// GetCustomerToken, it calls CreateCustomer rather than FindOrCreateCustomer.
        /// </summary>
        private void LinkCustomerAccount(string customerNumber, string paymethodToken)
        {
            var processor = GetCustomerProcessor(customerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            if (!processor.SupportsCustomer)
                return; // no account support for this processor

            var handler = new CustomerBillingHandler(_ConnectionString, _SedonaUser);

            string token = handler.GetCustomerToken(customerNumber, processor.CustomerTokenScope);
            if (token == null)
            {
                var billTo = handler.GetPrimaryBilling(customerNumber);
                var result = processor.CreateCustomer(customerNumber, billTo);
                if (result.IsSuccess)
                {
                    token = result.Paymethod_Token;
                    handler.SetCustomerToken(customerNumber, processor.CustomerTokenScope, token);
                    processor.LinkCustomerAccount(token, paymethodToken);
                }
            }
        }

        /// <summary>
        /// Builds the processor from the customer's merchant record and never returns null. A
        /// record that yields no processor throws ArgumentException. One whose info fails
        /// ValidateProcessorInfo throws SedonaEftException naming the customer.
        /// </summary>
        private PaymentProcessor GetCustomerProcessor(string customerNumber)
        {
            var dbhandler = new MerchantHandler(_ConnectionString);
            PaymentProcessor processor = MerchantHandler.CreateProcessor(
                dbhandler.FetchMerchantInfoForCustomer(customerNumber), _ConnectionString);
            if (processor == null)
                throw new ArgumentException("Invalid CustomerNumber."); // don't have valid info to make a valid processor

            // now check validity is for the non-sensitive info (with the sensitive info provided by test)
            if (!processor.ValidateProcessorInfo())
                throw new SedonaEftException("Merchant Info is not valid for customer " + customerNumber + ".");
            return processor;
        }

        /// <summary>
        /// Looks up the branch joined to the customer. A blank customer number or no matching row
        /// returns null. The query is parameterized, CommandTimeout 0 removes the time limit, and
        /// SingleRow reads at most the first row. The three columns become the LookupItem's id,
        /// code and description, and its Code picks the branch for posting.
        /// </summary>
        private LookupItem GetBranchInfo(string customerNumber)
        {
            if (!String.IsNullOrWhiteSpace(customerNumber))
            {
                using (var connection = new SqlConnection(_ConnectionString))
                {
                    using (var cmd = new SqlCommand(
                        "SELECT br.Branch_Id, br.Branch_Code, br.[Description]\n" +
                        "FROM dbo.AR_Branch br INNER JOIN dbo.AR_Customer cu ON cu.Branch_Id = br.Branch_Id\n" +
                        "WHERE cu.Customer_Number = @Customer_Number", connection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 0;
                        cmd.Parameters.AddWithValue("@Customer_Number", customerNumber);
                        connection.Open();
                        using (var reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (reader.Read())
                                return new LookupItem(reader.GetInt32(0), reader.GetString(1), reader.GetString(2));
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sets type and amount on an existing transaction and dispatches like the MakePayment
        /// overload of the same shape, except that UnappliedCash gets the description Unapplied
        /// Cash. Invoice parses the reference into a one-item list for the invoice capture, and
        /// parse failures become ArgumentOutOfRangeException on reference.
        /// </summary>
        public Transaction CaptureTransaction(Transaction trans, decimal amount, DetailType type, string reference)
        {
            trans.TypeUIAM = type;
            trans.Amount = amount;
            switch (type)
            {
                case DetailType.AdvancedDeposit:    
                    trans.JobNumber = reference ?? throw new ArgumentNullException("reference");
                    trans.Description = "Advanced Deposit: " + trans.JobNumber;
                    break;

                case DetailType.Miscellaneous:  
                    trans.MiscellaneousAccount = reference ?? throw new ArgumentNullException("reference");
                    trans.Description = "Miscellaneous";
                    break;

                case DetailType.UnappliedCash:
                    trans.Description = "Unapplied Cash";
                    break;

                case DetailType.Invoice:
                    var invoices = new List<IPaymentInvoice>();
                    try
                    {
                        int inv = int.Parse(reference);
                        var ip = new InvoicePayment() { InvoiceNumber = inv, PaymentAmount = amount };
                        invoices.Add(ip);
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentOutOfRangeException("reference", e);
                    }
                    return CaptureTransaction(trans, invoices);
                
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
            return CaptureTransaction(trans);
        }

        /// <summary>
        /// Captures a previously authorized non-invoice transaction, calling the processor before
        /// anything is written. On success the row is added. When the result has a response type
        /// and code, the row is locked, checked to still be Ready and moved to Orphaned. It is then
        /// updated with the response, posted, marked submitted, optionally settled and unlocked.
        /// Without those fields the added row is left unlocked and unposted and trans is returned.
        /// </summary>
        public Transaction CaptureTransaction(Transaction trans)
        {
            var exc = TestForPaymentIssues();
            if (exc != null) throw exc;

            if (trans == null) throw new ArgumentNullException("trans");
            // Invoice-type transactions become a one-item list built from their own number and
            // amount, and are handled by the invoice overload.
            if (trans.TypeUIAM == DetailType.Invoice)
            {
                var invoices = new List<IPaymentInvoice>
                {
                    new InvoicePayment() { InvoiceNumber = trans.InvoiceNumber, PaymentAmount = trans.Amount }
                };
                return CaptureTransaction(trans, invoices);
            }
            if (trans.PaymentInfo == null) throw new ArgumentNullException("info");
            if (String.IsNullOrWhiteSpace(trans.PaymentInfo.CustomerNumber))
                throw new ArgumentException("Invalid CustomerNumber.");

            var processor = GetCustomerProcessor(trans.PaymentInfo.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            // The capture happens first. A failed capture throws with its message, and no row is
            // added.
            var result = processor.CaptureTransaction(trans);

            if (result.IsSuccess)
            {
                var lockTable = new LockTableParameters();     // for returning resource lock data
                var handler = new TransactionHandler(_ConnectionString);

                bool isLocked = false;
                // Credits are recorded as non-sales; everything else is recorded as a sale.
                trans.IsSale = !trans.IsCredit;

                if (String.IsNullOrWhiteSpace(trans.PaymentInfo.PaymentMethod))
                {
                    if (trans.PaymentInfo.IsCreditCard)
                        trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).CCPosting.PaymentMethod;
                    else
                        trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).ACHPosting.PaymentMethod;
                }
                if (String.IsNullOrWhiteSpace(trans.AuditUser))
                    trans.AuditUser = _SedonaUser ?? "SedonaEFT";
                trans.MerchantId = processor.ProcessorInfo.MerchantId;
                try
                {
                    // The processor's transaction id is kept as the trace number before the row is
                    // added.
                    trans.TraceNumber = result.TransactionId;

                    int achId = handler.Add(trans);
                    // An Add result of 0 is treated as a failed insert.
                    if (achId == 0)
                        throw new SedonaEftException("CaptureTransaction: ACH record not added.");
                    if (result.ResponseType != null && result.ResponseType.Length > 0 && result.ResponseCode != null)
                    {
                        //---------- Lock the transaction  ------------
                        lockTable = handler.LockTransaction(achId, trans.AuditUser);
                        // A lock that cannot be acquired stops the capture with the lock's error
                        // message. isLocked is still false, so the catch block does not try to
                        // release it.
                        if (!lockTable.LockAcquired())
                        {
                            throw new SedonaEftException(
                                String.Format("CaptureTransaction: ACH_Id {0} could not be locked: {1}", achId, lockTable.ErrMsg));
                        }
                        // From here on, any exception that reaches the catch block releases the
                        // lock, because this flag is set.
                        isLocked = true;

                        // check that status is READY before making any further updates
                        string status = handler.GetTransStatus(achId);
                        // A just-added row is expected to be Ready, compared case-insensitively
                        // against the enum name. Any other status releases the lock and clears the
                        // flag, so the catch block does not release it a second time, and aborts
                        // the capture.
                        if (!status
                            .Equals(TransactionStatus.Ready.ToString(),
                                StringComparison
                                    .CurrentCultureIgnoreCase)) // should not see a transaction in any status but ready
                        {
                            handler.ReleaseLock(lockTable.LockTableId);
                            isLocked = false;
                            throw new SedonaEftException(
                                String.Format("CaptureTransaction: Just-added ACH_Id {0} status {1} is no longer READY.  ",
                                    achId, status)
                                + "'Capture' process halted and no further updates performed.");
                        }

                        // The status moves to Orphaned before the response and posting updates, so
                        // the row no longer reads as Ready while they run.
                        handler.SetTransStatus(achId, TransactionStatus.Orphaned);

                        if (trans.PaymentInfo.IsCreditCard)
                                handler.UpdateTransactionResponse(
                                    trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                                    trans.PaymentInfo.LastFourDigits, trans.PaymentInfo.ExpirationMonth,
                                    trans.PaymentInfo.ExpirationYear);
                        else
                                handler.UpdateTransactionResponse(
                                    trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                                    String.Empty, String.Empty, String.Empty);

                        // Computed now but written only after posting succeeds. A01 gives REFUNDED
                        // for credits or APPROVED for sales; any other code gives REJECTED.
                        string transStatus = result.ResponseCode == "A01" ? trans.IsCredit ? "REFUNDED" : "APPROVED" : "REJECTED";

                        LookupItem branchInfo = GetBranchInfo(trans.CustomerNumber);
                        TransactionGroup group = (trans.PaymentInfo.IsCreditCard)
                            ? TransactionGroup.CreditCards
                            : TransactionGroup.ACH;
                        var posting = new PostPayments(trans.AuditUser, _ConnectionString, branchInfo.Code,
                            processor.ProcessorInfo.MerchantId, group, true, DateTime.Today.Date, "Posting EFT Payment");

                        // Posting uses today's date and the customer's branch, grouped as
                        // CreditCards or ACH by payment kind.
                        var posted = posting.DoPosting(trans); //----- posting
                        // Posting problems abort the capture. The lock is released and the flag
                        // cleared first, then the problems are logged. An AggregateException of
                        // the problems is thrown, which the catch block wraps in
                        // SedonaEftException with all messages.
                        if (posted.HasProblems)
                        {
                            handler.ReleaseLock(lockTable.LockTableId);
                            isLocked = false;
                            LogPostingProblems(posted, "DoPosting error in CaptureTransaction");
                            throw BuildPostingException(posted);
                        }

                        // The submitted status is written only after posting succeeded, the
                        // reverse of the order in MakePayment.
                        handler.UpdateTransactionSubmitted(trans.Id, "Y", result.TransactionId, transStatus, result.Message);

                        if (result.ImmediateSettlement)
                        {
                            // might have already been updated - use AND condition to make sure only one update is done
                            handler.UpdateTransactionSettled(trans.Id, (result.SettlementDate ?? DateTime.Today));
                            var dataService = new TransactionDataService(_ConnectionString);
                            dataService.UpdateHasPendingEftByAchId(trans.Id, false);
                        }

                        // Releases the lock on the success path.
                        handler.ReleaseLock(lockTable.LockTableId);
                    }
                }
                catch (Exception ex)
                {
                    // Every failure inside the try ends here, including the deliberate throws
                    // above. The lock is released only while the flag says it is still held, and
                    // the new message combines all inner exception messages.
                    if (isLocked) handler.ReleaseLock(lockTable.LockTableId);
                    throw new SedonaEftException("CaptureTransaction: " + ServiceLogHelper.AllExceptionMessages(ex));
                }
                    
            }
            else
                throw new SedonaEftException(result.Message); // capture failed

            return trans;
        }


        /// <summary>
        /// Captures a previously authorized transaction against invoices. Amount and description
        /// come from the list before the processor capture, so the captured amount is the single
        /// invoice amount or the sum. After a successful capture it follows the same steps as the
        /// single overload (lock, Ready check, Orphaned, response, posting, submitted, settlement,
        /// unlock), plus invoice links. There is no response-field gate, so these steps always run
        /// once the capture succeeds.
        /// </summary>
        public Transaction CaptureTransaction(Transaction trans, IList<IPaymentInvoice> invoices)
        {
            var exc = TestForPaymentIssues();
            if (exc != null) throw exc;

            if (trans == null) throw new ArgumentNullException("trans");
            if (trans.PaymentInfo == null) throw new ArgumentNullException("info");
            if (String.IsNullOrWhiteSpace(trans.PaymentInfo.CustomerNumber))
                throw new ArgumentException("Invalid CustomerNumber.");

            var processor = GetCustomerProcessor(trans.PaymentInfo.CustomerNumber) ?? throw new ArgumentException("Invalid CustomerNumber.");

            // One invoice supplies the number and amount. Any other count sets InvoiceNumber 0 and
            // sums the amounts, so 40.00 and 60.00 capture 100.00. Tax and order number are not
            // set on this path.
            if (invoices.Count == 1) // single invoice sale
            {
                trans.InvoiceNumber = invoices[0].InvoiceNumber;
                trans.Amount = invoices[0].PaymentAmount;
                if (trans.Description == null)
                    trans.Description = String.Format("Invoice {0}", invoices[0].InvoiceNumber);
            }
            else  // multiple invoice sale
            {
                trans.InvoiceNumber = 0;
                trans.Amount = invoices.Sum(i => i.PaymentAmount);
                if (trans.Description == null)
                    trans.Description = "Multiple Invoices";
            }

            var result = processor.CaptureTransaction(trans);
            if (result.IsSuccess)
            {
                var lockTable = new LockTableParameters();     // for returning resource lock data
                var handler = new TransactionHandler(_ConnectionString);

                bool isLocked = false;
                // Invoice captures are always recorded as sales of type Invoice, and these fields
                // are set only after the capture succeeded.
                trans.IsSale = true;

                trans.TypeUIAM = DetailType.Invoice;

                if (String.IsNullOrWhiteSpace(trans.PaymentInfo.PaymentMethod))
                {
                    if (trans.PaymentInfo.IsCreditCard)
                        trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).CCPosting.PaymentMethod;
                    else
                        trans.PaymentInfo.PaymentMethod = ((MerchantInfo)processor.ProcessorInfo).ACHPosting.PaymentMethod;
                }
                if (String.IsNullOrWhiteSpace(trans.AuditUser))
                    trans.AuditUser = _SedonaUser ?? "SedonaEFT";
                trans.MerchantId = processor.ProcessorInfo.MerchantId;

                try
                {
                    trans.TraceNumber = result.TransactionId;

                    int achId = handler.Add(trans);
                    if (achId == 0)
                        throw new SedonaEftException("CaptureTransaction(I): ACH record not added.");

                    //---------- Lock the transaction  ------------
                    lockTable = handler.LockTransaction(achId, trans.AuditUser);
                    if (!lockTable.LockAcquired())
                    {
                        throw new SedonaEftException(
                            String.Format("CaptureTransaction(I): ACH_Id {0} could not be locked: {1}", achId, lockTable.ErrMsg));
                    }
                    isLocked = true;

                    // check that status is READY before making any further updates
                    string status = handler.GetTransStatus(achId);
                    if (!status
                        .Equals(TransactionStatus.Ready.ToString(),
                            StringComparison
                                .CurrentCultureIgnoreCase)) // should not see a transaction in any status but ready
                    {
                        handler.ReleaseLock(lockTable.LockTableId);
                        isLocked = false;
                        throw new SedonaEftException(
                            String.Format("CaptureTransaction(I): Just-added ACH_Id {0} status {1} is no longer READY.  ",
                                achId, status)
                            + "'Capture' process halted and no further updates performed.");
                    }

                    handler.SetTransStatus(achId, TransactionStatus.Orphaned);


                    // Invoice links use trans.Id and are written after the lock and the move to
                    // Orphaned, one per invoice with its own amount.
                    foreach (var inv in invoices)
                    {
                        handler.AddAchInvoice(trans.Id, inv.InvoiceNumber, inv.PaymentAmount);
                    }
                    if (trans.PaymentInfo.IsCreditCard)
                        handler.UpdateTransactionResponse(
                            trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                            trans.PaymentInfo.LastFourDigits, trans.PaymentInfo.ExpirationMonth,
                            trans.PaymentInfo.ExpirationYear);
                    else
                        handler.UpdateTransactionResponse(
                            trans, result, String.Empty, trans.PaymentInfo.CardType, result.TransactionId,
                            String.Empty, String.Empty, String.Empty);

                    // There is no credit case here: A01 is APPROVED and anything else is REJECTED.
                    string transStatus = result.ResponseCode == "A01" ? "APPROVED" : "REJECTED";

                    LookupItem branchInfo = GetBranchInfo(trans.CustomerNumber);
                    TransactionGroup group = (trans.PaymentInfo.IsCreditCard)
                        ? TransactionGroup.CreditCards
                        : TransactionGroup.ACH;
                    var posting = new PostPayments(trans.AuditUser, _ConnectionString, branchInfo.Code,
                        processor.ProcessorInfo.MerchantId, group, true, DateTime.Today.Date, "Posting EFT Payment");
                    var posted = posting.DoPosting(trans); //----- posting
                    if (posted.HasProblems)
                    {
                        handler.ReleaseLock(lockTable.LockTableId);
                        isLocked = false;
                        LogPostingProblems(posted, "DoPosting error in CaptureTransaction with invoice list");
                        throw BuildPostingException(posted);
                    }

                    handler.UpdateTransactionSubmitted(trans.Id, "Y", result.TransactionId, transStatus, result.Message);

                    if (result.ImmediateSettlement)
                    {
                        // might have already been updated - use AND condition to make sure only one update is done
                        handler.UpdateTransactionSettled(trans.Id, (result.SettlementDate ?? DateTime.Today));
                        var dataService = new TransactionDataService(_ConnectionString);
                        dataService.UpdateHasPendingEftByAchId(trans.Id, false);
                    }

                    handler.ReleaseLock(lockTable.LockTableId);
                }
                catch (Exception ex)
                {
                    if (isLocked) handler.ReleaseLock(lockTable.LockTableId);
                    throw new SedonaEftException("CaptureTransaction(I): " + ServiceLogHelper.AllExceptionMessages(ex));
                }
                    
            }
            else
                throw new SedonaEftException(result.Message); // capture failed

            return trans;
        }


        /// <summary>
        /// Writes each real posting problem to the SEFT log, flagging entries that carry an
        /// exception. Nothing is written for a null result, for no problems, or for a single
        /// placeholder marked IsNone. If the SEFT logger fails, the error and every problem go to
        /// the general Logger instead. Any failure there is swallowed, so this method does not
        /// throw to its caller.
        /// </summary>
        private void LogPostingProblems(ProcessResult result, string caller)
        {
            if (result == null) return;
            if (!result.HasProblems) return;
            if (result.ProblemCount == 1 && result.Problems[0].IsNone) return;
            try
            {
                var logger = new SEFTLogger(_ConnectionString);
                foreach (var item in result.Problems)
                {
                    if (item.IsNone) continue;
                    if (item.Exception != null)
                        logger.Write(caller + ": " + item.Message , true, item.Exception);
                    else
                        logger.Write(caller + ": " + item.Message , false, null);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Log(caller + @": Error writing to SEFT Log: " + ServiceLogHelper.BuildExceptionInfo(ex));
                    foreach (var item in result.Problems)
                    {
                        if (item.IsNone) continue;
                        if (item.Exception != null)
                            Logger.Log(
                                caller + @": " + item.Message + @": " + ServiceLogHelper.BuildExceptionInfo(item.Exception));
                        else
                            Logger.Log(caller + @": " + item.Message);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Collects posting problems into one AggregateException, skipping placeholders marked
        /// IsNone. Each problem contributes its own exception, or a new Exception carrying its
        /// message. Returns null when there are no problems. If every problem is a placeholder, the
        /// aggregate has no inner exceptions.
        /// </summary>
        private AggregateException BuildPostingException(ProcessResult result)
        {
            if (result == null || !result.HasProblems)
                return null;
            var exceptions = new List<Exception>();
            foreach (var problem in result.Problems)
            {
                if (problem.IsNone) continue;
                if (problem.Exception != null)
                    exceptions.Add(problem.Exception);
                else
                    exceptions.Add(new Exception(problem.Message));
            }

            return new AggregateException("Exception(s) occurred during posting.", exceptions);
        }
    }
}

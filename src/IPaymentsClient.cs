/*
 * Client contract for storing customer payment methods and making payments. Cards and banks can be
 * added from a model, from raw account numbers, or from a processor token with its last four
 * digits, and can then be read back by id or listed per customer. The MakePayment and
 * CaptureTransaction overloads take a Transaction or a payer with an optional invoice list, or an
 * amount with a DetailType and a reference.
 */
using System.Collections.Generic;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Processors;

namespace PaymentProcessing
{
    public interface IPaymentsClient
    {
        #region Customer Information

        CreditCardInfo AddCreditCard(CreditCardInfo info);

        CreditCardInfo AddCreditCard(string customerNumber, string accountName, string accountNumber, string expirationMonth, string expirationYear,  string securityCode, string address, string postalCode);

        /// <summary>
        /// Token overload: the caller supplies the processor token, the last four digits and the
        /// card type instead of the full card number.
        /// </summary>
        CreditCardInfo AddCreditCard(string customerNumber, string accountName, string token, string lastFourDigits, string expirationMonth, string expirationYear, string securityCode, string address, string postalCode, string cardType);

        BankPaymentInfo AddBank(BankPaymentInfo info);

        BankPaymentInfo AddBank(string customerNumber, string accountName, string accountNumber, string routingNumber, BankAccountType type);

        /// <summary>
        /// The same pattern for banks: a token and the last four digits take the place of the
        /// account number.
        /// </summary>
        BankPaymentInfo AddBank(string customerNumber, string accountName, string token, string lastFourDigits, string routingNumber, BankAccountType type);

        CreditCardInfo GetCreditCardInfo(int id);

        IList<CreditCardInfo> GetCustomerCards(string customerNumber);

        IList<BankPaymentInfo> GetCustomerBanks(string customerNumber);

        BankPaymentInfo GetBankPaymentInfo(int id);

        #endregion Customer Information

        #region Payment Transactions
        Transaction MakePayment(Transaction trans);

        Transaction MakePayment(PaymentInfo payer, IList<IPaymentInvoice> invoices);

        Transaction MakePayment(Transaction trans, IList<IPaymentInvoice> invoices);

        /// <summary>
        /// A single-amount payment categorized by DetailType as an invoice, miscellaneous, advance
        /// deposit or unapplied cash payment.
        /// </summary>
        Transaction MakePayment(PaymentInfo payer, decimal amount, DetailType type, string reference);

        Transaction CaptureTransaction(Transaction trans, decimal amount, DetailType type, string reference);

        Transaction CaptureTransaction(Transaction trans);

        Transaction CaptureTransaction(Transaction trans, IList<IPaymentInvoice> invoices);

        #endregion Payment Transactions

        void DeleteCreditCard(CreditCardInfo info);

        /// <summary>
        /// Cards and banks can each be deleted either by model or by id.
        /// </summary>
        void DeleteCreditCard(int id);

        void DeleteBank(BankPaymentInfo info);

        void DeleteBank(int id);

        string GetCustomerToken(string customerNumber);
    }

}

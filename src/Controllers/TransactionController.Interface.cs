/*
 * Declares the controller contract that resolves a customer's payment processor and submits an ACH
 * transaction, with an optional lock, an orphan flag and a processor-side transaction.
 */
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Utility;

namespace PaymentProcessing.Controllers
{
    public interface ITransactionController
    {
        PaymentProcessor GetPaymentProcessor(string customerNumber, out ProcessorType processorType);

        ProcessResult SubmitTransaction(IAchTransaction transaction, LockTableParameters lockTableParameters = null, bool isOrphan = false, TransactionResult transactionFromProcessor = null);
    }
}

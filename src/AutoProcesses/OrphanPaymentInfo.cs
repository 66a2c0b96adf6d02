/*
 * Pairs an orphaned ACH transaction with the processor and processor type chosen for it. It then
 * derives the identifier that processor's search expects and runs that search.
 */
namespace PaymentProcessing.AutoProcesses
{
    using PaymentProcessing.Models.Processors;
    using PaymentProcessing.Processors;

    internal class OrphanPaymentInfo
    {
        public IPaymentProcessor Processor { get; set; }
        public ProcessorType ProcessorType { get; set; }
        public IAchTransaction Orphan { get; set; }

        public string OrphanId { get
        {
            // For Fortis the numeric ACH ID is sent as text; for every other type the transaction
            // reference is sent. A null Orphan yields null.
            return ProcessorType == ProcessorType.Fortis ? Orphan?.AchId.ToString() : Orphan?.TransactionReference;
        }}
        public string TraceNumber { get { return Orphan?.TraceNumber; }}

        public TransactionResult GetOrphanedTransactionResult()
        {
            // With no processor set this returns null, which SubmitTransaction treats as an
            // unexpected result.
            return Processor?.SearchTransactionsById(OrphanId, TraceNumber);
        }
    }
}

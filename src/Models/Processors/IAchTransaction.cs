/*
 * Full view of an ACH transaction that combines the posting, processor, bank and credit-card
 * interfaces and adds identity, submission and response fields. The response and submission
 * members are settable so they can be written back after a processor call.
 */
using PaymentProcessing.Processors;
using System;

namespace PaymentProcessing.Models.Processors
{
    public interface IAchTransaction : ITransPostingInfo, IProcessorTransaction, IAchTransactionBank, IAchTransactionCreditCard
    {
        string AchToken { get; }

        /// <summary>
        /// It has the same name and type as ITransPostingInfo.CustomerNumber, so a single implicit
        /// property satisfies both.
        /// </summary>
        string CustomerNumber { get; }

        DateTime? HoldDate { get; }

        bool IsCreditCard { get; }

        string MerchantId { get; }

        DateTime? EnteredDate { get; }

        string TraceNumber { get; set; }

        string TransactionReference { get; set; }

        string TransStatus { get; set; }

        string ResponseType { get; set; }

        string ResponseCode { get; set; }

        string TransMessage { get; set; }

        string AuthorizationCode { get; set; }

        string Submitted { get; set; }

        DateTime? SubmittedDate { get; set; }

        DateTime? SettledDate { get; set; }

        string InvoiceNumber { get; set; }

        string MiscAccountCode { get; set; }
    }
}

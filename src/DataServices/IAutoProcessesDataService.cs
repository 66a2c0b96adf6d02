/*
 * Data access for automatic processes: it fetches the next reconciliation window for a processor
 * and merchant, saves the outcome of a reconciliation run, and lists the ACH transactions that
 * match the submission filters.
 */
using System;
using System.Collections.Generic;
using ComBase;
using ComBase.Data;
using PaymentProcessing.Data.PaymentCompanies;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;

namespace PaymentProcessing.DataServices
{
    public interface IAutoProcessesDataService
    {
        PaymentProcessing.Data.PaymentCompanies.ReconciliationData GetNextReconciliationData(PaymentProcessing.Processors.ProcessorType type, string merchantId, string organizationId);
        /// <summary>
        /// The settlement range and the process start and end times are passed separately; status
        /// and reason record how the run ended.
        /// </summary>
        void SaveReconciliationResult(PaymentProcessing.Processors.ProcessorType type, System.DateTime startSettlementData, System.DateTime endSettlementData, System.DateTime processStart, System.DateTime processEnd, bool status, string reason, string merchantId, string organizationId);
        System.Collections.Generic.IList<PaymentProcessing.Models.Processors.AchTransaction> GetTransactionsForSubmission(PaymentProcessing.Models.Processors.AchTransactionFilters filters);
    }
}

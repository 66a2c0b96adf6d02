/*
 * Reconciliation record contract: CreateReconRecord makes a record for a payment company and a
 * settlement window and returns its id, and the other two calls update that record's start time
 * and status by id.
 */
using System;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Data.PaymentCompanies
{
    public interface IDataService
    {
        void UpdateReconStartTime(int id, DateTime? endTime, DateTime startTime);

        void UpdateReconStatus(int id, DateTime endTime, bool status, string reason);

        int CreateReconRecord(int paymentCompanyId, DateTime startTime, DateTime endTime, DateTime reconStartTime);
    }
}

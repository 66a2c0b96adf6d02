/*
 * Problem codes carried in process results. None is 0 and the other members count upward in
 * declaration order, so inserting a member shifts the value of every member after it.
 */
namespace PaymentProcessing.Utility
{
    public enum ProcessProblem
    {
        /// <summary>
        /// None marks an entry that holds no problem; TransactionVoidedProcessor skips such entries
        /// when it logs.
        /// </summary>
        None = 0,
        GeneralTransactionNotFound,
        GeneralMethodReturnedNull,
        GeneralUnknownProcessor,
        GeneralProcessorResolution,
        GeneralInfoProcessorInfoNull,
        GeneralMissingOrIncompleteCredentials,
        GeneralMissingOrIncompleteMerchantInfo,
        GeneralBranchUnknown,
        GeneralLockAcquisitionFailed,
        GeneralLockAcquisitionException,
        BatchDepositCreateFailed,
        BatchDepositIsZero,
        PostPaymentsException,
        PostPaymentsPostingStart,
        PostPaymentsCreateDepositCheck,
        PostPaymentsCreateDepositCheckDetail,
        PostPaymentsCreateAdvanceDeposit,
        PostPaymentsCreateUnappliedCash,
        PostPaymentsAchInvoiceUpdate,
        PostPaymentsBadTransactionType,
        ProcessTransactionFailed,
        ResubmitTransaction,
        SubmitTransaction,
        SubmitTransactionAccountingPeriodClosed,
        SubmitTransactionNonReadyStatus,
        SubmitTransactionBadResponseType,
        SubmitTransactionUpdateResponse,
        SubmitTransactionUpdatePreSubmission,
        SubmitTransactionGetBranchCode,
        /// <summary>
        /// TransactionVoidedProcessor uses this code both when an ACH lock can't be taken and when
        /// an unexpected exception occurs.
        /// </summary>
        ExceptionThrownNonProcessEnding,
        ExceptionThrownProcessEnding,
        VoidTransactionFailed,
        VoidTransactionFailedStatus,
        VoidTransactionUpdateStatus,
        VoidTransactionDeleteAchInvoice,
        AddTransactionFailed,
        CustomerAge,
        NullDepositCheck,
        QualelixTransactionNotFound,
        TransactionFormSubmitNowException,
        UpdatePendingEft,
        GeneralFailure
    }
}

namespace PaymentProcessing.Models.Payments
{
    /// <summary>
    /// General groups that a transaction can be categorized into.
    /// </summary>
    public enum TransactionGroup
    {
        /// <summary>
        /// Unknown is 0, so a default value belongs to no group.
        /// </summary>
        Unknown = 0,
        ACH = 1,
        CreditCards = 2,
        PrevFundedTransactions = 3,
        Funding = 4
    }
}

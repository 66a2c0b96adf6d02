namespace PaymentProcessing.Models
{
    /// <summary>
    /// Each value is stored as the character code of its letter, for example Invoice is stored as
    /// 'I'.
    /// </summary>
    public enum DetailType
    {
        /// <summary>
        /// Invoice Payment
        /// </summary>
        Invoice = 'I',

        /// <summary>
        /// Miscellaneous Payment
        /// </summary>
        Miscellaneous = 'M',

        /// <summary>
        /// Advance Deposit Payment
        /// </summary>
        AdvancedDeposit = 'A',

        /// <summary>
        /// Unapplied Cash Payment
        /// </summary>
        UnappliedCash = 'U'
    }
}

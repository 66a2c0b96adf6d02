/*
 * Holds the branch, number, name and type of a bank account, all as plain string properties.
 */
namespace PaymentProcessing.AutoProcesses
{
    class IntegraPayBankAccount
    {
        public string AccountBranch { get; set; }
        public string AccountNumber { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }
    }
}

/*
 * Payee kinds with fixed integer values from 0 to 3, with Other as 0.
 */
namespace PaymentProcessing.Models.Deposits
{
    public enum PayeeType
    {
        Other = 0,
        Customer = 1,
        Employee = 2,
        Vendor = 3
    }
}

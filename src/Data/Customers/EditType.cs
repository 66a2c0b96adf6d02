/*
 * Each value is its letter's character code, so casting a value to char gives 'A', 'U' or 'D'.
 */
namespace PaymentProcessing.Data.Customers
{
    internal enum EditType
    {
        Add = 'A',
        Update = 'U',
        Delete = 'D'
    }
}

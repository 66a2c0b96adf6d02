/*
 * Declares an empty class with no fields or members.
 */
namespace PaymentProcessing.Models.PaymentCompanies
{
    public class IntegraPayReconciliation
    {
    }
}

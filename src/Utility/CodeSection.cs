/*
 * Code section markers; Unspecified is 0 and PostPaymentsReversePosting takes the value 1.
 */
namespace PaymentProcessing.Utility
{
    public enum CodeSection
    {
        Unspecified = 0,
        PostPaymentsReversePosting
    }
}

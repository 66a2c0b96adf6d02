/*
 * Outcomes of a routing-numbers update with explicit values from 0 to 5, where only
 * UpdateSuccessful is 0.
 */
namespace PaymentProcessing.Utility
{
    public enum RoutingNumbersUpdateResult
    {
        UpdateSuccessful = 0,
        NoUpdateAvailable = 1,
        UserCancel = 2,
        ProcessorTypeNonSupportive = 3,
        FailGetFileFromAuthority = 4,
        FailExceptionThrown = 5
    }
}

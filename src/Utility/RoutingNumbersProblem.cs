/*
 * A single routing-numbers problem code, NullRoutingNumbersFileFromFtp, with the value 0.
 */
namespace PaymentProcessing.Utility
{
    public enum RoutingNumbersProblem
    {
        NullRoutingNumbersFileFromFtp
    }
}

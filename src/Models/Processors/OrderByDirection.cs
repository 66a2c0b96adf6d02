/*
 * Sort direction, with Asc as the default zero value.
 */
namespace PaymentProcessing.Models.Processors
{
    public enum OrderByDirection
    {
        Asc = 0,
        Desc = 1
    }
}

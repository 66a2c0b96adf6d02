/*
 * Holds one row of the card-type table: a prefix pattern, the exact digit count required, and the
 * type code returned on a match.
 */
using System;

namespace PaymentProcessing.Models.Payments
{
    public class CardTypeInfo
    {
        public CardTypeInfo(string regEx, int length, string type)
        {
            this.RegEx = regEx;
            this.Length = length;
            this.Type = type;
        }

        public string RegEx { get; set; }
        public int Length { get; set; }
        public string Type { get; set; }
    }
}

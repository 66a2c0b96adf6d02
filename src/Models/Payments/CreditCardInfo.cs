/*
 * Represents a credit card payment method and provides static card-number checks. CreditCardType
 * finds a number's type code by walking a fixed table of CardTypeInfo rows. ValidCard checks a
 * number against a given type code, calling CreditCardType for the "MAST" case, and then applies
 * the Luhn checksum. OnClear resets the card-only fields when PaymentInfo.Clear runs.
 */
using System;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Models.Payments
{
    public sealed class CreditCardInfo : PaymentInfo
    {
        #region IPaymentInfo Members
        public override PaymentProcessing.Processors.PaymentType PaymentType
        {
            get { return PaymentType.CreditCard; }
        }

        public string PostalCode { get; set; }
        public override bool IsCreditCard
        {
            get { return true; }
        }
        protected override void OnClear()
        {
            this.ExpirationMonth = null;
            this.ExpirationYear = null;
            this.CardType = null;
            this.Address = null;
            this.PostalCode = null;
        }
        /// <summary>
        /// Order matters, because CreditCardType returns the first row whose length and pattern
        /// both match. The first pattern is anchored at both ends and accepts either 51–55 followed
        /// by 14 digits or a 2221–2720 prefix followed by 12 digits; the other patterns only test
        /// the leading digits.
        /// </summary>
        private static CardTypeInfo[] _cardTypeInfo = new CardTypeInfo[]
            {
                new CardTypeInfo("^5[1-5]\\d{14}$|^2(?:2(?:2[1-9]|[3-9]\\d)|[3-6]\\d\\d|7(?:[01]\\d|20))\\d{12}$", 16, "MAST"),
                new CardTypeInfo("^(4)", 16, "VISA"),
                new CardTypeInfo("^(4)", 13, "VISA"),
                new CardTypeInfo("^(34|37)", 15, "AMER"),
                new CardTypeInfo("^(6011)", 16, "DISC"),
                new CardTypeInfo("^(300|301|302|303|304|305|36|38)", 14, "DINE"),
                new CardTypeInfo("^(3)", 16, "JCB"),
                new CardTypeInfo("^(2131|1800)", 15, "JCB")
            };
        #endregion

        public static bool ValidCard(string cardType, string cardNumber)
        {
            // These buffers have 16 fixed slots, and a seventeenth digit makes the method return
            // false instead of overflowing. Any non-digit, including spaces or dashes, also
            // returns false, so callers must strip formatting first.
            byte[] digits = new byte[16];
            char[] chars = new char[16];
            int digitCount = 0;
            for (int i = 0; i < cardNumber.Length; i++)
            {
                if (Char.IsDigit(cardNumber, i))
                {
                    if (digitCount == 16)
                        return false;
                    digits[digitCount] = Byte.Parse(cardNumber[i].ToString());
                    chars[digitCount] = cardNumber[i];
                    digitCount++;
                }
                else
                    return false;
            }

            // Each known type code checks length and prefix and breaks to the checksum on success.
            // An unrecognised type code skips straight to the checksum.
            switch(cardType)
            {
                case "MAST":
                    if (digitCount != 16)
                        return false;
                    if (CreditCardType(new string(chars)) != "MAST")
                        return false;
                    break;
                case "VISA":
                    if (digitCount == 16 || digitCount == 13)
                    {
                        if (digits[0] == 4)
                            break;
                    }
                    return false;
                case "AMER":
                    if (digitCount == 15)
                    {
                        if (digits[0] == 3)
                        {
                            if (digits[1] == 4 || digits[1] == 7)
                                break;
                        }
                    }
                    return false;
                case "DISC":
                    if (digitCount == 16)
                    {
                        if (digits[0] == 6 && digits[1] == 0 && digits[2] == 1 && digits[3] == 1)
                            break;
                    }
                    return false;
                case "DINE":
                    if (digitCount == 14)
                    {
                        if (digits[0] == 3)
                        {
                            if (digits[1] == 0 || digits[1] == 6 || digits[1] == 8)
                            {
                                // Only restricts the 30 prefix, where 300–305 pass; 36 and 38 pass
                                // whatever the third digit is.
                                if (digits[1] != 0 || digits[2] <= 5)
                                    break;
                            }
                        }
                    }
                    return false;
                case "JCB":
                    if (digitCount == 16)
                    {
                        if (digits[0] == 3 && digits[1] == 5)
                            break;
                    }
                    else if (digitCount == 15 && digits[0] == 3 && digits[1] == 5)
                        break;
                    return false;
                default:
                    break;
            }

            // Luhn checksum. Counting from the right, every second digit is doubled, starting with
            // the second-to-last; i % 2 == digitCount % 2 picks those positions for both even and
            // odd lengths. A doubled digit above 9 contributes its digit sum, so 7 gives 14 and
            // adds 1 + 4 = 5. For 4111111111111111 the doubled positions give 8 + 7×2 = 22 and the
            // others give 8, a total of 30, so the number passes.
            int sum = 0;
            for (int i = digitCount - 1; i >= 0; i--)
            {
                if (i % 2 == digitCount % 2)
                {
                    int n = digits[i] * 2;
                    sum += n / 10 + n % 10;
                }
                else
                {
                    sum += digits[i];
                }
            }
            return (sum % 10 == 0);
        }

        public static string CreditCardType(string cardNumber)
        {
            // A non-digit returns an empty string before the table is consulted, and an empty
            // string is also returned when no row matches. Length must equal the row's Length
            // exactly. For example, 4111111111111111 fails the first row because its pattern needs
            // a leading 5 or 2, and it matches the 16-digit VISA row.
            for (int i = 0; i < cardNumber.Length; i++)
            {
                if (!Char.IsDigit(cardNumber, i))
                    return String.Empty;
            }
            foreach (CardTypeInfo cti in _cardTypeInfo)
            {
                if (cardNumber.Length == cti.Length && System.Text.RegularExpressions.Regex.IsMatch(cardNumber, cti.RegEx))
                    return cti.Type;
            }
            return String.Empty;
        }
   }
}

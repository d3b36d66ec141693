using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DAL
{
    /// <summary>
    /// Checksum rules of the numbers that the patterns find (FalsePositive.ValidateCheckSum).
    /// </summary>
    public class Algorithm
    {
        public string ProfileId { get; set; }

        /// <summary>
        /// Keeps only ASCII letters and digits, so "123-45 6789" becomes "123456789"; null yields
        /// an empty string.
        /// </summary>
        public string RemoveAllSeparator(string Value)
        {
            return Regex.Replace(Value ?? "", "[^0-9A-Za-z]", "");
        }

        /// <summary>
        /// Assumes every character is 0 to 9. Any other character gives a value outside that range
        /// ('A' gives 17), so callers match a digit pattern first.
        /// </summary>
        private static int[] Digits(string Value)
        {
            return Value.Select(c => c - '0').ToArray();
        }

        /// <summary>
        /// US DEA registration: two letters, six digits and a check digit.
        /// </summary>
        public bool DEA_Number(string Value)
        {
            // Any exception makes the value invalid, including the ArgumentNullException that
            // Regex.IsMatch throws for null.
            try
            {
                if (!Regex.IsMatch(Value, "^[A-Za-z]{2}[0-9]{7}$"))
                {
                    return false;
                }
                int[] d = Digits(Value.Substring(2));
                // Add the first, third and fifth digits to twice the second, fourth and sixth. The
                // last digit of that sum must equal the seventh. "AB1234563": 1+3+5 + 2*(2+4+6) =
                // 33, so the check digit is 3.
                return (d[0] + d[2] + d[4] + 2 * (d[1] + d[3] + d[5])) % 10 == d[6];
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Brazilian CPF: eleven digits, the last two check digits modulo 11.
        /// </summary>
        public bool CPF_Number(string Value)
        {
            try
            {
                // A string of one repeated digit passes the arithmetic (11111111111 yields check
                // digits 1 and 1), so it is rejected up front.
                if (!Regex.IsMatch(Value, "^[0-9]{11}$") || Value.Distinct().Count() == 1)
                {
                    return false;
                }
                int[] d = Digits(Value);
                for (int iCheck = 9; iCheck < 11; iCheck++)
                {
                    int iSum = 0;
                    for (int i = 0; i < iCheck; i++)
                    {
                        // Weights run from iCheck+1 down to 2. The first check digit uses 10..2
                        // over nine digits; the second uses 11..2 over ten, which includes the
                        // first check digit.
                        iSum += d[i] * (iCheck + 1 - i);
                    }
                    // A remainder of 10 becomes 0. A sum of 54 gives 540 % 11 = 1.
                    int iDigit = iSum * 10 % 11 % 10;
                    if (iDigit != d[iCheck])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Australian Medicare number: first digit 2 to 6, weights 1 3 7 9 1 3 7 9, ninth digit the sum modulo 10.
        /// </summary>
        public bool Australian_Medicare(string Value)
        {
            try
            {
                // Ten or eleven digits pass, but only the first nine take part in the check.
                if (!Regex.IsMatch(Value, "^[2-6][0-9]{9,10}$"))
                {
                    return false;
                }
                int[] d = Digits(Value);
                int[] Weights = { 1, 3, 7, 9, 1, 3, 7, 9 };
                // "2123456701": 2+3+14+27+4+15+42+63 = 170, and 170 % 10 = 0 matches the ninth
                // digit.
                return Weights.Select((w, i) => w * d[i]).Sum() % 10 == d[8];
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// UK NHS number: ten digits, weights 10 to 2, check digit 11 - sum modulo 11.
        /// </summary>
        public bool UK_NHS(string Value)
        {
            try
            {
                if (!Regex.IsMatch(Value, "^[0-9]{10}$"))
                {
                    return false;
                }
                int[] d = Digits(Value);
                // % binds tighter than -, so this is 11 - (sum % 11). "9434765919" sums to 299;
                // 299 % 11 = 2, which gives check digit 9.
                int iCheck = 11 - Enumerable.Range(0, 9).Sum(i => d[i] * (10 - i)) % 11;
                // A remainder of 0 gives 11, which counts as check digit 0.
                if (iCheck == 11)
                {
                    iCheck = 0;
                }
                // A remainder of 1 gives 10, which no single digit can match, so such numbers are
                // always invalid.
                return iCheck != 10 && iCheck == d[9];
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Luhn (mod 10) check of card numbers.
        /// </summary>
        public bool CreditLuhn(string Value)
        {
            try
            {
                // At least two digits, with no upper length limit.
                if (!Regex.IsMatch(Value, "^[0-9]{2,}$"))
                {
                    return false;
                }
                int iSum = 0;
                // Reversed so index 0 is the check digit and every odd index, from the second
                // digit from the right onward, is doubled.
                int[] d = Enumerable.Reverse(Digits(Value)).ToArray();
                for (int i = 0; i < d.Length; i++)
                {
                    int iDigit = i % 2 == 1 ? d[i] * 2 : d[i];
                    // Subtracting 9 adds the two digits of a doubled value: 8 doubled is 16, which
                    // counts as 7. "79927398713" totals 70.
                    iSum += iDigit > 9 ? iDigit - 9 : iDigit;
                }
                return iSum % 10 == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bulgarian EGN: ten digits, weights 2 4 8 5 10 9 7 3 6, check digit the sum modulo 11 (10 counts as 0).
        /// </summary>
        public bool Uniform_Civil_Number_EGN(string Value)
        {
            try
            {
                if (!Regex.IsMatch(Value, "^[0-9]{10}$"))
                {
                    return false;
                }
                int[] d = Digits(Value);
                int[] Weights = { 2, 4, 8, 5, 10, 9, 7, 3, 6 };
                // Remainders 0 to 9 stand as they are; a remainder of 10 becomes check digit 0.
                int iCheck = Weights.Select((w, i) => w * d[i]).Sum() % 11 % 10;
                return iCheck == d[9];
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Belgian eID card number: twelve digits, the last two the first ten modulo 97 (97 for 0).
        /// </summary>
        public bool Belgium_ID_Card_Number(string Value)
        {
            try
            {
                if (!Regex.IsMatch(Value, "^[0-9]{12}$"))
                {
                    return false;
                }
                // Ten digits can reach 9,999,999,999, which is past int range, hence long.
                // "0123456789" % 97 = 39, so "012345678939" passes.
                long iCheck = long.Parse(Value.Substring(0, 10)) % 97;
                // A remainder of 0 must be written as 97, so last digits "00" never pass.
                return (iCheck == 0 ? 97 : iCheck) == long.Parse(Value.Substring(10));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Australian tax file number: nine digits, weights 1 4 3 7 5 8 6 9 10, sum divisible by 11.
        /// </summary>
        public bool Tax_File_Number(string Value)
        {
            try
            {
                if (!Regex.IsMatch(Value, "^[0-9]{9}$"))
                {
                    return false;
                }
                int[] d = Digits(Value);
                int[] Weights = { 1, 4, 3, 7, 5, 8, 6, 9, 10 };
                // "123456782": 1+8+9+28+25+48+42+72+20 = 253 = 11 * 23, so it is valid.
                return Weights.Select((w, i) => w * d[i]).Sum() % 11 == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Indexed [running check, permuted digit]; the result is the next running check.
        /// </summary>
        private static readonly int[,] VerhoeffD =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 2, 3, 4, 0, 6, 7, 8, 9, 5 }, { 2, 3, 4, 0, 1, 7, 8, 9, 5, 6 },
            { 3, 4, 0, 1, 2, 8, 9, 5, 6, 7 }, { 4, 0, 1, 2, 3, 9, 5, 6, 7, 8 }, { 5, 9, 8, 7, 6, 0, 4, 3, 2, 1 },
            { 6, 5, 9, 8, 7, 1, 0, 4, 3, 2 }, { 7, 6, 5, 9, 8, 2, 1, 0, 4, 3 }, { 8, 7, 6, 5, 9, 3, 2, 1, 0, 4 },
            { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 }
        };

        /// <summary>
        /// Row i % 8 permutes the digit at position i from the right, so the permutation repeats
        /// every eight positions.
        /// </summary>
        private static readonly int[,] VerhoeffP =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 5, 7, 6, 2, 8, 3, 0, 9, 4 }, { 5, 8, 0, 3, 7, 9, 6, 1, 4, 2 },
            { 8, 9, 1, 6, 0, 4, 3, 5, 2, 7 }, { 9, 4, 5, 3, 1, 2, 6, 8, 7, 0 }, { 4, 2, 8, 6, 5, 7, 3, 9, 0, 1 },
            { 2, 7, 9, 3, 8, 0, 6, 4, 1, 5 }, { 7, 0, 4, 6, 9, 1, 3, 2, 5, 8 }
        };

        /// <summary>
        /// Aadhaar number: twelve digits, the first not 0 or 1, valid under the Verhoeff scheme.
        /// </summary>
        public bool AdharVerhoeff(string Value)
        {
            try
            {
                if (!Regex.IsMatch(Value, "^[2-9][0-9]{11}$"))
                {
                    return false;
                }
                int iCheck = 0;
                // Reversed so position 0 is the check digit. The whole number, check digit
                // included, must fold to 0.
                int[] d = Enumerable.Reverse(Digits(Value)).ToArray();
                for (int i = 0; i < d.Length; i++)
                {
                    iCheck = VerhoeffD[iCheck, VerhoeffP[i % 8, d[i]]];
                }
                return iCheck == 0;
            }
            catch
            {
                return false;
            }
        }
    }
}

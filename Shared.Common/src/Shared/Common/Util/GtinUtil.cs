namespace Shared.Common.Util;

public static class GtinUtil
{
    /// <summary>
    /// GS1 mod-10 check digit of a digit string (GTIN or SSCC without its check digit): from the right, digits
    /// are weighted 3, 1, 3, 1 ..., and the check digit brings the sum up to a multiple of 10.
    /// </summary>
    public static string CalculateCheckDigit(string digits)
    {
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int digit = digits[digits.Length - 1 - i] - '0';
            sum += i % 2 == 0 ? digit * 3 : digit;
        }

        return ((10 - sum % 10) % 10).ToString();
    }
}

/*
 * Parses a sum that may contain only digits and a dot, using the invariant culture. "12.50" gives
 * 12.5, while "12,50", "-5", " 5" or null throw PaySumException.
 */
using System;
using System.Globalization;
using DorvaRa.Core.Exceptions;

namespace DorvaRa.Core.Helpers
{
    public static class PaySumHelper
    {
        public static double Get(string paySum)
        {
            double doubleResult;
            if (!Double.TryParse(paySum, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out doubleResult))
            {
                throw new PaySumException("Неправильная сумма");
            }

            return doubleResult;
        }
    }
}

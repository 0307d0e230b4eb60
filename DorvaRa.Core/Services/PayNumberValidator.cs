/*
 * Checks a payment number after removing spaces: it must be exactly eight digits starting with 6
 * or 7, so "6123 4567" passes and "51234567" fails. Validate turns a failed check into a
 * PayNumberException.
 */
using System;
using System.Text.RegularExpressions;
using DorvaRa.Core.Exceptions;
using DorvaRa.Core.Helpers;

namespace DorvaRa.Core.Services
{
    public class PayNumberValidator : IPayNumberValidator
    {
        public static Regex ValueRegex = new Regex(@"^[6-7][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$", RegexOptions.IgnoreCase);

        public bool IsValid(string value)
        {
            if(string.IsNullOrEmpty(value))
                return false;
            value = value.Replace(" ", string.Empty);
            return ValueRegex.Match(value).Length > 0;
        }

        public void Validate(string value)
        {
            if (!IsValid(value))
                throw new PayNumberException("Неправильный номер");
        }
    }
}

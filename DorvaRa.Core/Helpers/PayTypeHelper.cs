/*
 * Works out the mobile operator from an eight-character subscriber number and gives each
 * operator's display name.
 */
using System;
using DorvaRa.Core.Exceptions;
using DorvaRa.Core.PersistenceModel;

namespace DorvaRa.Core.Helpers
{
    public static class PayTypeHelper
    {
        public static PayType GetFromPayNumber(string payNumber)
        {
            if(payNumber.Length != 8)
            {
                throw new PayNumberException();
            }

            // Prefixes 60–65 mean TMCell and 66–70 mean MTS, so "65123456" gives TMCell; any other
            // prefix throws PayTypeException.
            var nrCode = payNumber.Substring(0, 2);

            if (nrCode == "60" || nrCode == "61" || nrCode == "62" || nrCode == "63"
                || nrCode == "64" || nrCode == "65")
                return PayType.TMCell;
            else if (nrCode == "66" || nrCode == "67" || nrCode == "68" || nrCode == "69" || nrCode == "70")
                return PayType.MTS;

            throw new PayTypeException();
        }

        /// <summary>
        /// Any other PayType value gives an empty string.
        /// </summary>
        public static string GetName(PayType payType)
        {
            if (payType == PayType.MTS)
                return "MTC";
            else if (payType == PayType.TMCell)
                return "Altyn-Asyr";

            return String.Empty;
        }

        /// <summary>
        /// Throws the same exceptions as GetFromPayNumber when the number is bad.
        /// </summary>
        public static string GetName(string payNumber)
        {
            return GetName(GetFromPayNumber(payNumber));
        }
    }
}

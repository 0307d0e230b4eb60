/*
 * Finds the newest stored payment for an operator and subscriber number whose timestamp lies in a
 * window around a given time. It also converts incoming timestamps to local time. The IDbSession
 * overload opens a connection, calls the connection-based overload and disposes the connection
 * afterwards.
 */
using System;
using System.Linq;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.PersistenceModel;
using DorvaRa.Core.Services;

namespace DorvaRa.Core.Helpers
{
    public static class PaymentHelper
    {
        public static Payment FindPayment(IDbSession dbSession, PayType payType, long PayNumber, DateTime payTimestamp, int periodMinutes = 2)
        {
            using (IDataConnection dataStorage = dbSession.CreateConnection())
            {
                return FindPayment(dataStorage, payType, PayNumber, payTimestamp, periodMinutes);
            }
        }

        public static Payment FindPayment(IDataConnection dataStorage, PayType payType, long PayNumber, DateTime payTimestamp, int periodMinutes = 2)
        {
            // The window includes both ends: with 12:00 and the default 2 minutes, rows from 11:58
            // to 12:02 match. The result is null when no row matches.
            DateTime PayTimestampStart = payTimestamp.AddMinutes(periodMinutes * -1);
            DateTime PayTimestampEnd = payTimestamp.AddMinutes(periodMinutes);

            return dataStorage.Table<Payment>()
                .Where(x => x.PayType == payType && x.PayNumber == PayNumber
                    && x.PayTimestamp >= PayTimestampStart && x.PayTimestamp <= PayTimestampEnd)
                    .OrderByDescending(x=>x.PayTimestamp)
                    .FirstOrDefault();
        }

        public static DateTime NormalizePayTimestamp(DateTime paytimestamp)
        {
            switch (paytimestamp.Kind)
            {
                // An Unspecified value is read as UTC before it is converted, and a Local value is
                // returned unchanged.
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(paytimestamp, DateTimeKind.Utc).ToLocalTime();
                    
                case DateTimeKind.Utc:
                    return paytimestamp.ToLocalTime();
            }

            return paytimestamp;
        }
    }
}

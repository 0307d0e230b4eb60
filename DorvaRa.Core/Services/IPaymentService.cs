/*
 * Performs one payment from a string number and sum, with a timestamp, a client id and an offline
 * flag.
 */
using System;
using DorvaRa.Core.Models;

namespace DorvaRa.Core.Services
{
    public interface IPaymentService
    {
        PayResultModel DoPay(DateTime payTimestamp, string payNumber, string paySum, string clientDorvaRaId, bool offLine);
    }
}

/*
 * Common base for the payment validation errors; it carries only a message.
 */
using System;

namespace DorvaRa.Core.Exceptions
{
    public class PaymentException : Exception
    {
        public PaymentException(string message) : base(message)
        {
        }
    }
}

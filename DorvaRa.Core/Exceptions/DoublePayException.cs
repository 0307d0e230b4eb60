/*
 * PaymentException for a payment that was already carried out, with a fixed message.
 */
namespace DorvaRa.Core.Exceptions
{
    public class DoublePayException : PaymentException
    {
        public DoublePayException():base("Этот платеж уже проведен")
        {
        }
    }
}

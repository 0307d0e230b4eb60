/*
 * PaymentException for an invalid payment sum; PaySumHelper uses the message form.
 */
namespace DorvaRa.Core.Exceptions
{
    public class PaySumException : PaymentException
    {
        public PaySumException():base("Неправильная сумма платежа")
        {
        }
        public PaySumException(string message) : base(message)
        {
        }
    }
}

/*
 * PaymentException for a bad subscriber number, with a default or custom message.
 */
namespace DorvaRa.Core.Exceptions
{
    public class PayNumberException : PaymentException
    {
        public PayNumberException():base("Неправильный номер абонента")
        {
        }
        public PayNumberException(string message) : base(message)
        {
        }
    }
}

/*
 * PaymentException raised when no mobile operator matches the number prefix.
 */
namespace DorvaRa.Core.Exceptions
{
    public class PayTypeException : PaymentException
    {
        public PayTypeException():base("Неопределен провайдер сотовой связи")
        {
        }
    }
}

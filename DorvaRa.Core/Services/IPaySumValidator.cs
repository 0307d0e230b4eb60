/*
 * Validates a payment sum given as text against a float balance, with no return value.
 */
namespace DorvaRa.Core.Services
{
    public interface IPaySumValidator
    {
        void Validate(string value, float balance);
    }
}

/*
 * Checks a payment number two ways: IsValid returns a bool, while Validate returns nothing.
 */
namespace DorvaRa.Core.Services
{
    public interface IPayNumberValidator
    {
        bool IsValid(string value);
        void Validate(string value);
    }
}

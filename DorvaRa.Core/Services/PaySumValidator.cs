/*
 * Rejects a parsed sum that is above the balance or not above zero; the balance check runs first,
 * so 150 against a balance of 100 fails on funds.
 */
using DorvaRa.Core.Exceptions;
using DorvaRa.Core.Helpers;

namespace DorvaRa.Core.Services
{
    public class PaySumValidator : IPaySumValidator
    {
        public void Validate(string value, float balance)
        {
            double paySum = PaySumHelper.Get(value);
            if (paySum > balance)
                throw new PaySumException("Недостаточно средств на балансе");
            if (paySum <= 0)
                throw new PaySumException("Сумма меньше или равна нулю");
        }
    }
}

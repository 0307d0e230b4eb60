/*
 * Lists payment outcomes, Ok or a specific error; ErrUnknown is first, so it is the default (0).
 */
namespace DorvaRa.Core.Models
{
    public enum PaymentResult
    {
        ErrUnknown,
        Ok,
        ErrUserLocked,
        ErrNumber,
        ErrSumm,
        ErrDouble,
        ErrDbInsert,
        ErrDbRead,
        ErrCommun
    }
}

/*
 * Two voucher kinds, Signing (0) and Client (1), which choose the template that IServerCommands
 * downloads.
 */
namespace DorvaRa.Core.Services.Printing
{
    public enum VoucherType
    {
        Signing = 0,
        Client = 1
    }
}

/*
 * Two authentication modes with explicit values 0 and 1; Guest is the default.
 */
namespace DorvaRa.Core.Persistence
{
    public enum AuthenticationSwitchType
    {
        Guest = 0,
        Forms = 1
    }
}

/*
 * Names the two transport kinds; Http is the default (0).
 */
namespace DorvaRa.Core.Services
{
    public enum ServerChannelType
    {
        Http,
        Tcp
    }
}

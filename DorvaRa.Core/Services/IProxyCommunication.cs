/*
 * Sends a raw byte request asynchronously and yields the raw byte response.
 */
using System.Threading.Tasks;

namespace DorvaRa.Core.Services
{
    public interface IProxyCommunication
    {
        Task<byte[]> SendAsync(byte[] request);
    }
}

/*
 * Sends an HTTP command to a ServerUri either with a completion callback or as an awaitable task,
 * both giving an untyped object, and downloads files by path as bytes.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System;
using DorvaRa.Core.ServerUtils;

namespace DorvaRa.Core.Services
{
    public interface IServerCommunication
    {
        void SendCommand(ServerUri serverUri, HttpMethod method, HttpContent Content, Action<object> onCompleted);
        Task<object> SendCommandAsync(ServerUri serverUri, HttpMethod method, HttpContent content);
        Task<byte[]> DownloadFileAsync(string filePath);
    }
}

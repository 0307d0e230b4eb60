/*
 * Async server operations: login, logout, balance, a paged customer payments listing, payment,
 * daily report and voucher template download. Login and balance yield untyped object results that
 * callers must inspect.
 */
using System;
using DorvaRa.Core.Models;
using DorvaRa.Core.ServerUtils;
using System.Threading.Tasks;
using DorvaRa.Core.Services.Printing;

namespace DorvaRa.Core.Services
{
    public interface IServerCommands
    {
        Task<Object> LoginAsync(LoginModel model);
        Task<ServerUri> LogoutAsync();
        Task<Object> BalanceAsync();
        Task<CustomerPaymentsModel> CustomerPaymentsListingAsync(DateTime dateStart, DateTime dateEnd, int pageSize, int pageNum);
        /// <summary>
        /// Takes payTimestamp as a string, unlike the DateTime that IPaymentService.DoPay takes.
        /// </summary>
        Task<PayResultModel> DoPaymentAsync(string payNumber, string paySum, string payTimestamp, bool fromPostponed);
        Task<DailyReportModel> DailyReportAsync(DateTime paymentsDay);
        Task<byte[]> DownloadVoucherTemplate(VoucherType voucherType);
    }
}

/*
 * Turns each server action into a method that builds a ServerUri from a controller and an action
 * name, sends it through IServerCommunication, and interprets the untyped result. A string result
 * is a JSON body to be decoded into a model. A ServerUri result is a redirect, such as the
 * site/login address that ServerCommunication returns for a 403. Login and balance hand such
 * redirects back to the caller; the other commands return null for anything but a body.
 * DownloadVoucherTemplate chains two requests: it first asks the server for a name, then fetches a
 * file named after it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using DorvaRa.Core.ServerUtils;
using DorvaRa.Core.Models;
using DorvaRa.Core.Helpers;
using DorvaRa.Core.Extensions;
using DorvaRa.Core.Services.Printing;

namespace DorvaRa.Core.Services
{
    public class ServerCommands: IServerCommands
    {
        /// <summary>
        /// Controller and action names combined into ServerUri paths; ServerCommunication also uses
        /// SiteControler with LoginAction and LogoutAction to build the login redirect and to
        /// recognise log-out requests.
        /// </summary>
        public const string SiteControler = "site";
        public const string LoginAction = "login";
        public const string LogoutAction = "logout";
        public const string PaymentControler = "payment";
        public const string BalanceAction = "balance";
        public const string CustomerPaymentsControler = "custPays";
        public const string PaymentsListingAction = "CPListing";
        public const string PaymentsCheckparamAction = "Checkparam";
        public const string DailyReportAction = "DailyReport";
        public const string SettingsControler = "settings";
        public const string AssocServerNameAction = "asn";

        private readonly IServerCommunication serverCommunication;
        private readonly ICookieService cookieService;

        public ServerCommands(IServerCommunication serverCommunication, ICookieService cookieService)
        {
            this.serverCommunication=serverCommunication;
            this.cookieService=cookieService;
        }

        /// <summary>
        /// Returns a LoginModel decoded from a JSON body, the ServerUri when the server answers
        /// with a redirect, or null when the body does not decode. RememberMe is sent as "True" or
        /// "False".
        /// </summary>
        public async Task<object> LoginAsync(LoginModel model)
        {
            var parameters=new Dictionary<string, string>
            {
                { "LoginForm[username]", model.UserName },
                { "LoginForm[password]", model.Password },
                { "LoginForm[GoogleAuthCode]", model.GoogleAuthCode },
                { "LoginForm[rememberMe]", model.RememberMe.ToString() },
            };
            var result=await serverCommunication.SendCommandAsync(
                new ServerUri(SiteControler, LoginAction), HttpMethod.Post,
                new FormUrlEncodedContent(parameters));
            var s=result as string;
            if (s!=null)
            {
                var profileModel=Json.Decode<LoginModel>(s);
                if (profileModel!=null)
                    return profileModel;
            }
            else if (result is ServerUri)
                return result;
            return null;
        }

        /// <summary>
        /// Returns the redirect target of the log-out request, or null when the server answers with
        /// a body; if the request throws, ServerCommunication clears the stored cookies before
        /// rethrowing.
        /// </summary>
        public async Task<ServerUri> LogoutAsync()
        {
            return (await serverCommunication.SendCommandAsync(
                new ServerUri(SiteControler, LogoutAction), HttpMethod.Get, null)) as ServerUri;
        }

        /// <summary>
        /// Reads the "balance" field of a JSON object, and a present but null balance counts as 0.
        /// A redirect is passed up only when it points to site/login. Any other redirect, a missing
        /// field or an undecodable body gives null. The float comes back boxed, so callers must
        /// test the result's type.
        /// </summary>
        public async Task<object> BalanceAsync()
        {
            var result=await serverCommunication.SendCommandAsync(
                new ServerUri(PaymentControler, BalanceAction), HttpMethod.Get, null);
            var s=result as string;
            if (s!=null)
            {
                var json= Json.Decode<string, float?>(s);
                if (json!=null && json.TryGetValue(BalanceAction, out var balance))
                    return balance.HasValue ? balance.Value: 0.0f;
            }
            else if (result is ServerUri uri && 
                uri.EqualTo(SiteControler, LoginAction))
                return uri;
            return null;
        }

        /// <summary>
        /// Sends the period as Unix timestamps and the page size and number as query values of a
        /// GET; anything but a string body, such as a login redirect, gives null.
        /// </summary>
        public async Task<CustomerPaymentsModel> CustomerPaymentsListingAsync(
            DateTime dateStart, DateTime dateEnd, int pageSize, int pageNum)
        {
            var data=new Dictionary<string, string>
            {
                { "TIMESTAMP_STRT", dateStart.ToUnixTimestamp().ToString() },
                { "TIMESTAMP_END", dateEnd.ToUnixTimestamp().ToString() },
                { "PageSize", pageSize.ToString() },
                { "MdlCustPaysListing_page", pageNum.ToString() }
            };
            var uri=new ServerUri(CustomerPaymentsControler, PaymentsListingAction, data);
            var result=await serverCommunication.SendCommandAsync(uri, HttpMethod.Get, null);

            var s=result as string;
            if (s!=null)
                return Json.Decode<CustomerPaymentsModel>(s);

            return null;
        }

        /// <summary>
        /// Posts the payment as form fields, with fromPostponed sent as "1" or "0"; the sum and the
        /// timestamp go out exactly as the caller formatted them.
        /// </summary>
        public async Task<PayResultModel> DoPaymentAsync(string payNumber, string paySum, string payTimestamp, bool fromPostponed)
        {
            var data=new Dictionary<string, string>
            {
                { "MdlPayment[PAY_NUMBER]", payNumber },
                { "MdlPayment[PAY_SUM]", paySum },
                { "MdlPayment[PAY_TIMESTAMP]", payTimestamp },
                { "MdlPayment[FROM_POSTPONED]", Convert.ToInt32(fromPostponed).ToString() }
            };
            var uri=new ServerUri(PaymentControler, PaymentsCheckparamAction);
            var result=await serverCommunication.SendCommandAsync(
                uri, HttpMethod.Post, new FormUrlEncodedContent(data));

            var s=result as string;
            if (s!=null)
                return Json.Decode<PayResultModel>(s);

            return null;
        }

        /// <summary>
        /// Sends the day as a dd.MM.yyyy query value; a redirect or any other non-string result
        /// gives null.
        /// </summary>
        public async Task<DailyReportModel> DailyReportAsync(DateTime paymentsDay)
        {
            var data=new Dictionary<string, string>
            {
                { "DAILYREP_DAY", paymentsDay.ToString("dd.MM.yyyy") }
            };

            var uri=new ServerUri(PaymentControler, DailyReportAction, data);
            var result=await serverCommunication.SendCommandAsync(uri, HttpMethod.Get, null);
            var s=result as string;
            if (s!=null)
                return Json.Decode<DailyReportModel>(s);

            return null;
        }

        /// <summary>
        /// Reads the server name from the "value" field of the JSON reply. Every exception,
        /// including a 500 carrying a server error message, is swallowed and yields null, just as a
        /// missing field does.
        /// </summary>
        private async Task<string> AssocServerNameAsync()
        {
            try
            {
                var uri=new ServerUri(SettingsControler, AssocServerNameAction);
                var result=await serverCommunication.SendCommandAsync(uri, HttpMethod.Get, null);
                var s=result as string;
                if (s!=null)
                {
                    var json=Json.Decode<string, string>(s);
                    if (json!=null && json.TryGetValue("value", out var v))
                        return v;
                }
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Returns null when no server name is available or when the downloaded bytes fail
        /// DownloadFileHelper.Check. Otherwise it returns the file
        /// downloads/vouchers/{name}_{voucherType}.tmp, where voucherType appears as its enum name.
        /// </summary>
        public async Task<byte[]> DownloadVoucherTemplate(VoucherType voucherType)
        {
            var assocServerName=await AssocServerNameAsync();
            if (string.IsNullOrEmpty(assocServerName))
                return null;

            var fileName=$"downloads/vouchers/{assocServerName}_{voucherType}.tmp";

            var template=await serverCommunication.DownloadFileAsync(fileName);
            if (!DownloadFileHelper.Check(template))
                return null;

            return template;
        }
    }
}

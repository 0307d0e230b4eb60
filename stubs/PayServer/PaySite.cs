// Stand-in for the DorvaRa payment site (not a rebuild of it): a small working replacement.
// The request handling, written once and used by both transports (HTTP and the UDP proxy):
// terminal users, sessions, balances and payments are kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorvaRa.Core.Helpers;
using DorvaRa.Core.Models;
using DorvaRa.Core.PersistenceModel;
using Newtonsoft.Json;

namespace DorvaRa.PayStandIn
{
    public sealed record PayUser(string Name, string Password, decimal Balance);

    /// <summary>A cookie as set or held; Expires DateTime.MinValue marks a session cookie.</summary>
    public sealed class SiteCookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime Expires { get; set; }
        public bool Expired => Expires != DateTime.MinValue && Expires <= DateTime.UtcNow;
    }

    public sealed class SiteRequest
    {
        public string Method { get; set; }
        /// <summary>Absolute address, e.g. http://127.0.0.1:61234/index.php?r=site/login.</summary>
        public Uri Uri { get; set; }
        public byte[] Body { get; set; }
        public Dictionary<string, string> Cookies { get; set; } = new Dictionary<string, string>();
    }

    public sealed class SiteResponse
    {
        public int StatusCode { get; set; } = 200;
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public byte[] Body { get; set; } = Array.Empty<byte>();
        public List<SiteCookie> SetCookies { get; } = new List<SiteCookie>();
    }

    public sealed class PaySite
    {
        public const string SessionCookie = "PHPSESSID";
        public const string IdentityCookie = "DORVARA_IDENTITY";
        private const int RememberSeconds = 2592000; // 30 days

        private sealed class Account
        {
            public string Name;
            public string Password;
            public decimal Balance;
        }

        private sealed class StoredPayment
        {
            public int Id;
            public string Client;
            public PayType PayType;
            public DateTime Timestamp; // the client's local time, no offset
            public long Number;
            public decimal Sum;
            public PayStatus Status;
        }

        private sealed class BadParameterException : Exception
        {
            public BadParameterException(string name) : base($"Неверный параметр {name}") { }
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly List<StoredPayment> payments = new List<StoredPayment>();
        private readonly string asn;
        private readonly string templatesFolder;
        private int nextPayId = 1000;

        public PaySite(IEnumerable<PayUser> users, string asn = "standin", string templatesFolder = null)
        {
            foreach (var u in users)
                accounts[u.Name] = new Account { Name = u.Name, Password = u.Password, Balance = u.Balance };
            this.asn = asn;
            this.templatesFolder = templatesFolder ?? Path.Combine(AppContext.BaseDirectory, "templates");
        }

        public SiteResponse Handle(SiteRequest request)
        {
            var response = new SiteResponse();
            try
            {
                lock (sync)
                    Route(request, response);
            }
            catch (BadParameterException e)
            {
                Error(response, 400, e.Message);
            }
            catch (Exception e)
            {
                Error(response, 500, e.Message);
            }
            return response;
        }

        private void Route(SiteRequest request, SiteResponse response)
        {
            var path = request.Uri.AbsolutePath;
            if (path.StartsWith("/downloads/vouchers/", StringComparison.Ordinal))
            {
                Download(path.Substring("/downloads/vouchers/".Length), response);
                return;
            }
            var query = ParseForm(request.Uri.Query.TrimStart('?'));
            query.TryGetValue("r", out var route);
            if (path != "/index.php" || route == null)
            {
                NotFound(response);
                return;
            }
            var form = request.Method == "POST" && request.Body != null
                ? ParseForm(Encoding.UTF8.GetString(request.Body))
                : new Dictionary<string, string>();

            switch (route.ToLowerInvariant())
            {
                case "site/login": Login(request, form, response); return;
                case "site/logout": Logout(request, response); return;
                case "settings/asn": Json(response, new Dictionary<string, string> { { "value", asn } }); return;
            }
            var known = new[] { "site/index", "payment/balance", "payment/checkparam", "payment/dailyreport", "custpays/cplisting" };
            if (!known.Contains(route.ToLowerInvariant()))
            {
                NotFound(response);
                return;
            }
            string user = CurrentUser(request, response);
            if (user == null)
            {
                response.StatusCode = 403;
                return;
            }
            switch (route.ToLowerInvariant())
            {
                case "site/index": Json(response, new Dictionary<string, string> { { "user", user } }); return;
                case "payment/balance": Json(response, new Dictionary<string, decimal> { { "balance", accounts[user].Balance } }); return;
                case "payment/checkparam": Checkparam(user, form, response); return;
                case "payment/dailyreport": DailyReport(user, query, response); return;
                case "custpays/cplisting": Listing(user, query, response); return;
            }
        }

        /// <summary>The session's user; an identity cookie without a session logs in again (remember-me).</summary>
        private string CurrentUser(SiteRequest request, SiteResponse response)
        {
            if (request.Cookies.TryGetValue(SessionCookie, out var sid) && sessions.TryGetValue(sid, out var user))
                return user;
            if (request.Cookies.TryGetValue(IdentityCookie, out var identity))
            {
                var name = ParseIdentity(identity);
                if (name != null && accounts.ContainsKey(name))
                {
                    NewSession(name, response);
                    return name;
                }
            }
            return null;
        }

        private void NewSession(string name, SiteResponse response)
        {
            var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(13)).ToLowerInvariant();
            sessions[sid] = name;
            response.SetCookies.RemoveAll(c => c.Name == SessionCookie);
            response.SetCookies.Add(new SiteCookie { Name = SessionCookie, Value = sid, Expires = DateTime.MinValue });
        }

        private void Login(SiteRequest request, Dictionary<string, string> form, SiteResponse response)
        {
            form.TryGetValue("LoginForm[username]", out var name);
            form.TryGetValue("LoginForm[password]", out var password);
            form.TryGetValue("LoginForm[GoogleAuthCode]", out var code);
            form.TryGetValue("LoginForm[rememberMe]", out var remember);
            var model = new LoginModel(name ?? "", "", code ?? "", remember == "1" ? 1 : 0);
            if (request.Method != "POST")
            {
                Json(response, model);
                return;
            }
            if (string.IsNullOrWhiteSpace(name))
                model.Errors["username"] = new[] { "Необходимо заполнить «Логин»." };
            if (string.IsNullOrEmpty(password))
                model.Errors["password"] = new[] { "Необходимо заполнить «Пароль»." };
            if (model.Errors.Count == 0 && (!accounts.TryGetValue(name, out var account) || account.Password != password))
                model.Errors["password"] = new[] { "Неверное имя пользователя или пароль." };
            if (model.Errors.Count > 0)
            {
                Json(response, model);
                return;
            }

            if (request.Cookies.TryGetValue(SessionCookie, out var oldSid))
                sessions.Remove(oldSid);
            NewSession(name, response);
            if (model.RememberMe == 1)
                response.SetCookies.Add(new SiteCookie
                {
                    Name = IdentityCookie,
                    Value = Uri.EscapeDataString($"a:2:{{i:0;s:{Encoding.UTF8.GetByteCount(name)}:\"{name}\";i:1;i:{RememberSeconds};}}"),
                    Expires = DateTime.UtcNow.AddSeconds(RememberSeconds),
                });
            Redirect(request, response, "site/index");
        }

        private void Logout(SiteRequest request, SiteResponse response)
        {
            if (request.Cookies.TryGetValue(SessionCookie, out var sid))
                sessions.Remove(sid);
            response.SetCookies.Clear();
            var past = new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc);
            response.SetCookies.Add(new SiteCookie { Name = SessionCookie, Value = "deleted", Expires = past });
            response.SetCookies.Add(new SiteCookie { Name = IdentityCookie, Value = "deleted", Expires = past });
            Redirect(request, response, "site/login");
        }

        private static string ParseIdentity(string value)
        {
            // a:2:{i:0;s:N:"name";i:1;i:2592000;}
            var s = Uri.UnescapeDataString(value);
            const string marker = "i:0;s:";
            var i = s.IndexOf(marker, StringComparison.Ordinal);
            if (!s.StartsWith("a:2:{", StringComparison.Ordinal) || i < 0)
                return null;
            var open = s.IndexOf(":\"", i + marker.Length, StringComparison.Ordinal);
            var close = s.IndexOf("\";", open + 2, StringComparison.Ordinal);
            return open < 0 || close < 0 ? null : s.Substring(open + 2, close - open - 2);
        }

        private void Checkparam(string user, Dictionary<string, string> form, SiteResponse response)
        {
            var number = Get(form, "MdlPayment[PAY_NUMBER]")?.Trim() ?? "";
            var sumText = Get(form, "MdlPayment[PAY_SUM]")?.Trim() ?? "";
            var timeText = Get(form, "MdlPayment[PAY_TIMESTAMP]");
            var postponed = Get(form, "MdlPayment[FROM_POSTPONED]") == "1";
            if (!DateTime.TryParseExact(timeText, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                throw new BadParameterException("MdlPayment[PAY_TIMESTAMP]");

            PayResultModel Answer(PaymentResult result, string description, int id) =>
                new PayResultModel(result, description, id, time, number, sumText);

            PayType payType;
            try
            {
                payType = number.All(char.IsAsciiDigit) ? PayTypeHelper.GetFromPayNumber(number) : throw new FormatException();
            }
            catch (Exception)
            {
                Json(response, Answer(PaymentResult.ErrNumber, "Неправильный номер", -1));
                return;
            }
            if (!decimal.TryParse(sumText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var sum) || sum <= 0)
            {
                Json(response, Answer(PaymentResult.ErrSumm, "Неправильная сумма", -1));
                return;
            }
            var longNumber = long.Parse(number, CultureInfo.InvariantCulture);
            var earlier = payments.FirstOrDefault(p => p.Client == user && p.Number == longNumber && p.Sum == sum
                && Math.Abs((p.Timestamp - time).TotalMinutes) <= 2);
            if (earlier != null)
            {
                Json(response, Answer(PaymentResult.ErrDouble, "Платеж уже проведен", earlier.Id));
                return;
            }
            var account = accounts[user];
            if (sum > account.Balance)
            {
                Json(response, Answer(PaymentResult.ErrSumm, "Недостаточно средств", -1));
                return;
            }

            var payment = new StoredPayment
            {
                Id = nextPayId++,
                Client = user,
                PayType = payType,
                Timestamp = time,
                Number = longNumber,
                Sum = sum,
                Status = PayStatus.ptsSended | PayStatus.ptsPayFromDorvaraClient | (postponed
                    ? PayStatus.ptsCTTPostponed | PayStatus.ptsPSCPostCnfrmFin
                    : PayStatus.ptsCTTConfirmed | PayStatus.ptsPSCConfirmed),
            };
            payments.Add(payment);
            account.Balance -= sum;
            Json(response, Answer(PaymentResult.Ok, "Платеж проведен", payment.Id));
        }

        private void Listing(string user, Dictionary<string, string> query, SiteResponse response)
        {
            var start = DateTimeOffset.FromUnixTimeSeconds(GetLong(query, "TIMESTAMP_STRT")).UtcDateTime;
            var end = DateTimeOffset.FromUnixTimeSeconds(GetLong(query, "TIMESTAMP_END")).UtcDateTime;
            var pageSize = (int)Math.Clamp(GetLong(query, "PageSize", 20), 1, 1000);
            var page = GetLong(query, "MdlCustPaysListing_page", 1);

            var rows = payments.Where(p => p.Client == user)
                .Select(p => (p, utc: DateTime.SpecifyKind(p.Timestamp, DateTimeKind.Local).ToUniversalTime()))
                .Where(x => x.utc >= start && x.utc <= end)
                .OrderBy(x => x.utc).ThenBy(x => x.p.Id).Select(x => x.p).ToList();
            var pageCount = Math.Max(1, (rows.Count + pageSize - 1) / pageSize);
            var index = (int)Math.Clamp(page - 1, 0, pageCount - 1);

            Json(response, new CustomerPaymentsModel
            {
                CurrentPage = index,
                Data = rows.Skip(index * pageSize).Take(pageSize).Select(p => new CustomerPaymentModel
                {
                    ID = p.Id,
                    CLIENT_DORVARA_ID = p.Client,
                    PAY_TYPE = (int)p.PayType,
                    PAY_TIMESTAMP = p.Timestamp,
                    PAY_NUMBER = p.Number,
                    PAY_SUM = (double)p.Sum,
                    STATUS = (uint)p.Status,
                }).ToList(),
            });
        }

        private void DailyReport(string user, Dictionary<string, string> query, SiteResponse response)
        {
            var dayText = Get(query, "DAILYREP_DAY");
            if (!DateTime.TryParseExact(dayText, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                throw new BadParameterException("DAILYREP_DAY");

            var ofDay = payments.Where(p => p.Client == user && p.Timestamp.Date == day.Date).ToList();
            var text = new StringBuilder($"Отчет за {dayText}\n");
            foreach (var g in ofDay.GroupBy(p => p.PayType).OrderBy(g => g.Key))
                text.Append($"{PayTypeHelper.GetName(g.Key)}: платежей {g.Count()}, на сумму {Money(g.Sum(p => p.Sum))}\n");
            text.Append($"Всего: платежей {ofDay.Count}, на сумму {Money(ofDay.Sum(p => p.Sum))}");

            Json(response, new DailyReportModel { DAILYREP_DAY = dayText, DAILYREP = text.ToString(), CLIENT_DORVARA_ID = user });
        }

        private void Download(string fileName, SiteResponse response)
        {
            string kind = null;
            foreach (var k in new[] { "Signing", "Client" })
                if (fileName == $"{asn}_{k}.tmp")
                    kind = k;
            var path = kind == null ? null : Path.Combine(templatesFolder, kind + ".txt");
            if (path == null || !File.Exists(path))
            {
                NotFound(response);
                return;
            }
            var lines = File.ReadAllText(path, Encoding.UTF8).Replace("\r\n", "\n").Split('\n')
                .Where(l => !l.StartsWith("#", StringComparison.Ordinal));
            var payload = Encoding.UTF8.GetBytes(string.Join("\n", lines).TrimEnd('\n'));
            var file = new byte[8 + payload.Length];
            BitConverter.GetBytes((uint)payload.Length).CopyTo(file, 0);
            BitConverter.GetBytes(Crc32Helper.Calc(payload)).CopyTo(file, 4);
            payload.CopyTo(file, 8);
            response.Headers["Content-Type"] = "application/octet-stream";
            response.Body = file;
        }

        private static string Money(decimal sum) => sum.ToString("0.00", CultureInfo.InvariantCulture);

        private static string Get(Dictionary<string, string> values, string key) =>
            values.TryGetValue(key, out var v) ? v : null;

        private static long GetLong(Dictionary<string, string> values, string key, long? byDefault = null)
        {
            var text = Get(values, key);
            if (string.IsNullOrEmpty(text) && byDefault.HasValue)
                return byDefault.Value;
            if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                throw new BadParameterException(key);
            return value;
        }

        private static void Redirect(SiteRequest request, SiteResponse response, string route)
        {
            response.StatusCode = 302;
            response.Headers["Location"] = $"{request.Uri.GetLeftPart(UriPartial.Authority)}/index.php?r={route}";
        }

        private static void NotFound(SiteResponse response)
        {
            response.StatusCode = 404;
            response.Headers["Content-Type"] = "text/plain; charset=UTF-8";
            response.Body = Encoding.UTF8.GetBytes("Not found");
        }

        private static void Error(SiteResponse response, int code, string message)
        {
            response.SetCookies.Clear();
            Json(response, new Dictionary<string, object> { { "error_code", code }, { "error_message", message } });
            response.StatusCode = 500;
        }

        private static void Json(SiteResponse response, object value)
        {
            response.Headers["Content-Type"] = "application/json; charset=UTF-8";
            response.Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        /// <summary>Parses a query string or an application/x-www-form-urlencoded body.</summary>
        public static Dictionary<string, string> ParseForm(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (var part in (text ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
                result[Decode(eq < 0 ? part : part.Substring(0, eq))] = eq < 0 ? "" : Decode(part.Substring(eq + 1));
            }
            return result;
        }
    }
}

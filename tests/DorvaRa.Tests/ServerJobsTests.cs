// The online jobs, run through the core classes as the app joins them, against the payment-site
// stand-in (stubs/PayServer), in-process on a free port, over HTTP and over the UDP proxy channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.Models;
using DorvaRa.Core.PersistenceModel;
using DorvaRa.Core.ServerUtils;
using DorvaRa.Core.Services;
using DorvaRa.Core.Services.Printing;
using DorvaRa.Droid.Services;
using DorvaRa.PayStandIn;
using Cookie = DorvaRa.Core.PersistenceModel.Cookie;
using Xunit;

namespace DorvaRa.Tests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own PayServer on a fresh port
    /// with one user holding 1000, and its terminals are collected so Dispose can remove their
    /// folders after the server is shut.
    /// </summary>
    public class ServerJobsTests : IDisposable
    {
        private const string User = "operator";
        private const string Password = "secret";
        /// <summary>
        /// How long a test waits for an event before WaitAsync throws TimeoutException.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

        private readonly PayServer server;
        private readonly List<Terminal> terminals = new List<Terminal>();

        public ServerJobsTests()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped so the server can
            // bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new PayServer(port, new[] { new PayUser(User, Password, 1000m) });
            server.Start();
        }

        public void Dispose()
        {
            server.Dispose();
            foreach (var terminal in terminals)
                terminal.Dispose();
        }

        private sealed class Platform : IDataStoragePlatform
        {
            public string DbPath { get; set; }
        }

        /// <summary>One app: its own database and the core services joined as the app joins them.</summary>
        private sealed class Terminal : IDisposable
        {
            /// <summary>
            /// CreateTempSubdirectory makes a new, uniquely named folder under the temp path for
            /// this terminal's database.
            /// </summary>
            public readonly string Folder = Directory.CreateTempSubdirectory("dorvara-server-").FullName;
            public readonly DbSession Db;
            public readonly GlobalSettingsService Settings;
            public readonly CookieService Cookies;
            public readonly ServerCommunication Communication;
            public readonly ServerCommands Commands;
            public readonly PaymentService Payments;

            /// <summary>
            /// Settings are loaded, pointed at the test server and channel, and saved, so
            /// ServerCommunication and ProxyCommunication, which are given the settings service,
            /// find them. Cookies share the terminal's database, a proxy passed by a test replaces
            /// ProxyCommunication, and PaymentService sits on the database and the server commands.
            /// </summary>
            public Terminal(int port, ServerChannelType channel, IProxyCommunication proxy)
            {
                Db = new DbSession(new Platform { DbPath = Folder });
                Settings = new GlobalSettingsService(Db);
                var settings = Settings.LoadSettings();
                settings.SiteAddress = new Uri($"http://127.0.0.1:{port}");
                settings.ChannelType = channel;
                Settings.SaveSettings(settings);
                Cookies = new CookieService(Db);
                Communication = new ServerCommunication(Settings, Cookies, proxy ?? new ProxyCommunication(Settings));
                Commands = new ServerCommands(Communication, Cookies);
                Payments = new PaymentService(Db, Commands);
            }

            /// <summary>
            /// Gives the server's answer as an object: a ServerUri redirect on success, or a
            /// LoginModel carrying the errors, as the tests below check.
            /// </summary>
            public Task<object> LoginAsync(string password = Password, string user = User) =>
                Commands.LoginAsync(new LoginModel(user, password, "", 1));

            /// <summary>
            /// Reads a whole table through a fresh connection that is disposed afterwards.
            /// </summary>
            public List<T> All<T>() where T : new()
            {
                using (var connection = Db.CreateConnection())
                    return connection.Table<T>().ToList();
            }

            public void Dispose()
            {
                try { Directory.Delete(Folder, true); } catch (IOException) { }
            }
        }

        private Terminal NewTerminal(ServerChannelType channel = ServerChannelType.Http, IProxyCommunication proxy = null)
        {
            var terminal = new Terminal(server.Port, channel, proxy);
            terminals.Add(terminal);
            return terminal;
        }

        /// <summary>
        /// Fails the test unless login ended in a redirect.
        /// </summary>
        private static async Task<Terminal> LoggedIn(Terminal terminal)
        {
            Assert.IsType<ServerUri>(await terminal.LoginAsync());
            return terminal;
        }

        /// <summary>
        /// A request the server will not serve without a session comes back as a redirect to
        /// site/login, which is what this recognizes.
        /// </summary>
        private static bool IsLoginRoute(object result) =>
            result is ServerUri uri && uri.EqualTo(ServerCommands.SiteControler, ServerCommands.LoginAction);

        [Fact]
        public async Task Login_RightPassword_RedirectsToSiteAndStoresCookiesWithUserName()
        {
            var terminal = NewTerminal();

            var result = await terminal.LoginAsync();

            Assert.True(((ServerUri)result).EqualTo("site", "index"));
            // A ServerUri with no action does not equal one with "index"; EqualTo fills in no
            // default action.
            Assert.False(new ServerUri("site", null).EqualTo("site", "index"));
            // Exactly the identity and the session cookie are stored, sorted here so their order
            // does not matter.
            Assert.Equal(new[] { PaySite.IdentityCookie, PaySite.SessionCookie },
                terminal.All<Cookie>().Select(x => x.Name).OrderBy(x => x));
            Assert.Equal(User, terminal.Cookies.GetUserName());
        }

        [Fact]
        public async Task Login_WrongOrEmptyFields_ReturnsLoginModelWithServerErrors()
        {
            var terminal = NewTerminal();

            var wrong = Assert.IsType<LoginModel>(await terminal.LoginAsync("nope"));
            var empty = Assert.IsType<LoginModel>(await terminal.LoginAsync(password: "", user: ""));

            // The wrong password gives one error under "password"; empty fields give errors under
            // both keys, and no cookie or user name is kept.
            Assert.Equal(new[] { "Неверное имя пользователя или пароль." }, wrong.Errors["password"]);
            Assert.True(empty.Errors.ContainsKey("username") && empty.Errors.ContainsKey("password"));
            Assert.Empty(terminal.All<Cookie>());
            Assert.Null(terminal.Cookies.GetUserName());
        }

        [Fact]
        public async Task Balance_WithSession_IsTheUsersBalance_WithoutSession_IsTheLoginRoute()
        {
            var terminal = NewTerminal();

            Assert.True(IsLoginRoute(await terminal.Commands.BalanceAsync()));
            await LoggedIn(terminal);
            Assert.Equal(1000f, await terminal.Commands.BalanceAsync());
        }

        [Fact]
        public async Task Pay_Online_MarksLocalPaymentTransferedWithServerIdAndLowersBalance()
        {
            var terminal = await LoggedIn(NewTerminal());
            var time = DateTime.Now;

            // Paid online: Ok, the local row marked Transfered with the server's id, and 1000 − 25
            // = 975 left.
            var result = terminal.Payments.DoPay(time, "61 234 567", "25", User, false);

            Assert.Equal(PaymentResult.Ok, result.Result);
            var payment = Assert.Single(terminal.All<Payment>());
            Assert.Equal((PaymentStatus.Transfered, result.PayID), (payment.Status, payment.PayId));
            Assert.Equal(975f, await terminal.Commands.BalanceAsync());

            // The server refuses a sum over the balance (kept New locally) and a repeat within 2 minutes.
            var tooMuch = terminal.Payments.DoPay(time, "66123456", "5000", User, false);
            // 5000 against a balance of 975 comes back as ErrSumm with the server's text.
            Assert.Equal((PaymentResult.ErrSumm, "Недостаточно средств"), (tooMuch.Result, tooMuch.Description));
            Assert.Equal(PaymentStatus.New, terminal.All<Payment>().Single(x => x.PayNumber == 66123456).Status);
            // Sent directly with a timestamp one minute later: the server answers ErrDouble with
            // the first payment's id and takes no money.
            var repeat = await terminal.Commands.DoPaymentAsync("61234567", "25", time.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss"), true);
            Assert.Equal((PaymentResult.ErrDouble, result.PayID), (repeat.Result, repeat.PayID));
            Assert.Equal(975f, await terminal.Commands.BalanceAsync());
        }

        [Fact]
        public async Task DailyReport_IsComputedFromTheDaysPayments_BadDayIsAServerError()
        {
            var terminal = await LoggedIn(NewTerminal());
            var noon = DateTime.Today.AddHours(12);
            // Two payments today, 25 and 10, and one of 7 yesterday: today's report counts 2
            // payments for 35.00, and the 25 on number 61234567 appears under Altyn-Asyr.
            terminal.Payments.DoPay(noon, "61234567", "25", User, false);
            terminal.Payments.DoPay(noon.AddMinutes(5), "66234567", "10", User, false);
            terminal.Payments.DoPay(noon.AddDays(-1), "66234568", "7", User, false);

            var report = await terminal.Commands.DailyReportAsync(noon);

            Assert.Equal((User, noon.ToString("dd.MM.yyyy")), (report.CLIENT_DORVARA_ID, report.DAILYREP_DAY));
            Assert.Contains("Altyn-Asyr: платежей 1, на сумму 25.00", report.DAILYREP);
            Assert.Contains("Всего: платежей 2, на сумму 35.00", report.DAILYREP);

            // A 500 answer with error_code/error_message becomes an exception carrying both.
            var bad = new ServerUri("payment", "DailyReport", new Dictionary<string, string> { { "DAILYREP_DAY", "31.02.2025" } });
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => terminal.Communication.SendCommandAsync(bad, HttpMethod.Get, null));
            Assert.StartsWith("[400] Неверный параметр DAILYREP_DAY", error.Message);
        }

        [Fact]
        public async Task DownloadVoucherTemplate_GivesCheckedSigningAndClientTemplates()
        {
            var terminal = await LoggedIn(NewTerminal());

            var signing = await terminal.Commands.DownloadVoucherTemplate(VoucherType.Signing);
            var client = await terminal.Commands.DownloadVoucherTemplate(VoucherType.Client);

            // DownloadVoucherTemplate gives null unless DownloadFileHelper.Check passes.
            var signingText = Encoding.UTF8.GetString(signing, 8, signing.Length - 8);
            Assert.StartsWith("Чек для подписи\n", signingText);
            Assert.Contains("{PayNumber}", signingText);
            Assert.StartsWith("Чек клиента\n", Encoding.UTF8.GetString(client, 8, client.Length - 8));
            // The site's 404 page is no file.
            Assert.Null(await terminal.Communication.DownloadFileAsync("downloads/vouchers/none.tmp"));
        }

        [Fact]
        public async Task Logout_EndsSessionAndCookies_ThenBalanceGivesTheLoginRoute()
        {
            var terminal = await LoggedIn(NewTerminal());

            // Logout answers with the login route and removes every stored cookie and the user
            // name, so later requests need a new login.
            Assert.True(IsLoginRoute(await terminal.Commands.LogoutAsync()));

            Assert.Empty(terminal.All<Cookie>());
            Assert.Null(terminal.Cookies.GetUserName());
            Assert.True(IsLoginRoute(await terminal.Commands.BalanceAsync()));
        }

        [Fact]
        public async Task PingServer_RaisesBalance_ThenLoginRequired_ThenServerException()
        {
            var terminal = await LoggedIn(NewTerminal());
            var balance = new TaskCompletionSource<float>();
            var login = new TaskCompletionSource<bool>();
            var failure = new TaskCompletionSource<Exception>();
            // The handlers use TrySetResult, so later events of the same kind are ignored rather
            // than throwing.
            IPingServer ping = new PingServer(terminal.Commands);
            ping.OnBalanceRecieved += (s, e) => balance.TrySetResult(e.Balance);
            ping.OnRequiredLogin += (s, e) => login.TrySetResult(true);
            ping.OnServerException += (s, e) => failure.TrySetResult(e.Exception);
            try
            {
                ping.Start();
                // ImmediateRequest asks for a poll now instead of waiting for the next period;
                // each later step changes the server side first, then asks again.
                ping.ImmediateRequest();
                Assert.Equal(1000f, await balance.Task.WaitAsync(Patience));

                // After logout the next poll is expected to raise OnRequiredLogin, and after the
                // server is shut, OnServerException with an HttpRequestException.
                await terminal.Commands.LogoutAsync();
                await Task.Delay(200);
                ping.ImmediateRequest();
                Assert.True(await login.Task.WaitAsync(Patience));

                server.Dispose();
                await Task.Delay(200);
                ping.ImmediateRequest();
                Assert.IsType<HttpRequestException>(await failure.Task.WaitAsync(Patience));

                // The callback form hands the failure on as its result.
                var handed = new TaskCompletionSource<object>();
                terminal.Communication.SendCommand(new ServerUri(ServerCommands.PaymentControler, ServerCommands.BalanceAction), HttpMethod.Get, null, x => handed.TrySetResult(x));
                Assert.IsType<HttpRequestException>(await handed.Task.WaitAsync(Patience));
            }
            finally
            {
                // Disposing the pinger in finally stops its polling even when an assertion fails.
                ping.Dispose();
            }
        }

        /// <summary>
        /// Creates a worker, starts and resumes it, then waits for its first
        /// OnRemotePaymentUpdated; leaving the using disposes the worker.
        /// </summary>
        private static async Task RunOneSyncPass(Terminal terminal)
        {
            var pass = new TaskCompletionSource<int>();
            using (var worker = new PaymentsSynchronizeWorker(terminal.Db, terminal.Commands, terminal.Settings))
            {
                worker.OnRemotePaymentUpdated += (s, e) => pass.TrySetResult(e.UpdatedCount);
                worker.Start();
                worker.Resume();
                await pass.Task.WaitAsync(Patience);
            }
        }

        [Fact]
        public async Task SyncWorker_UpdatesStatus_InsertsPaymentsMadeElsewhere_CleansOldOnes()
        {
            var terminal = await LoggedIn(NewTerminal());
            var elsewhere = await LoggedIn(NewTerminal());
            var own = terminal.Payments.DoPay(DateTime.Now, "61234567", "25", User, false);
            var other = elsewhere.Payments.DoPay(DateTime.Now, "66765432", "10", User, false);
            using (var connection = terminal.Db.CreateConnection())
            {
                // A 10-day-old transferred row with no PayId set, so its PayId is 0; the pass is
                // expected to clean it away.
                connection.Insert(new Payment { PayNumber = 61111111, PaySum = 5, PayType = PayType.TMCell, PayTimestamp = DateTime.Now.AddDays(-10), Status = PaymentStatus.Transfered });
                connection.CommitChanges();
            }

            await RunOneSyncPass(terminal);

            // After one pass exactly two rows remain, ordered by server id: this terminal's
            // payment, now Transfered with the sent and confirmed flags, and the one made from the
            // other terminal with the same user, inserted as External.
            var payments = terminal.All<Payment>().OrderBy(x => x.PayId).ToList();
            Assert.Equal(new[] { own.PayID, other.PayID }, payments.Select(x => x.PayId));
            var online = PayStatus.ptsSended | PayStatus.ptsCTTConfirmed | PayStatus.ptsPSCConfirmed | PayStatus.ptsPayFromDorvaraClient;
            Assert.Equal((PaymentStatus.Transfered, online), (payments[0].Status, payments[0].PayStatus));
            Assert.Equal((PaymentStatus.External, 66765432L, User), (payments[1].Status, payments[1].PayNumber, payments[1].ClientDorvaRaId));
        }

        [Fact]
        public async Task SyncWorker_StopThenStart_LeavesOneLoop()
        {
            var terminal = await LoggedIn(NewTerminal());
            var passes = new List<int>();
            using (var worker = new PaymentsSynchronizeWorker(terminal.Db, terminal.Commands, terminal.Settings))
            {
                // The handler runs on the worker's thread, hence the lock around the list.
                worker.OnRemotePaymentUpdated += (s, e) => { lock (passes) passes.Add(e.IterNum); };
                worker.Start();
                worker.Resume();
                while (passes.Count == 0) await Task.Delay(50);

                // Stop and Start again must leave one loop; the pass already seen came from the
                // first loop and is left out by Skip(1) below.
                worker.Stop();
                worker.Start();
                worker.Resume();

                // The loop's 10 second period runs out once; a second loop would repeat a pass number.
                await Task.Delay(11000);
                lock (passes)
                {
                    var afterStart = passes.Skip(1).ToList();
                    Assert.NotEmpty(afterStart);
                    Assert.Equal(afterStart.Distinct(), afterStart);
                }
            }
        }

        [Fact]
        public async Task SyncWorker_DatabaseError_IsAFailedPassAndTheLoopGoesOn()
        {
            var terminal = await LoggedIn(NewTerminal());
            // Overwriting the database file with text makes the pass's database work fail; each
            // such pass is expected to report -1 and the loop to keep going, with ImmediateRequest
            // forcing the second pass without the 10 second wait.
            File.WriteAllText(Path.Combine(terminal.Folder, "Dorvara.db"), "not a database");
            var passes = new List<int>();
            var second = new TaskCompletionSource<bool>();
            using (var worker = new PaymentsSynchronizeWorker(terminal.Db, terminal.Commands, terminal.Settings))
            {
                worker.OnRemotePaymentUpdated += (s, e) => { lock (passes) { passes.Add(e.UpdatedCount); if (passes.Count == 2) second.TrySetResult(true); } };
                worker.Start();
                worker.Resume();
                while (passes.Count == 0) await Task.Delay(50);
                worker.ImmediateRequest();

                await second.Task.WaitAsync(Patience);
                Assert.Equal(new[] { -1, -1 }, passes);
            }
        }

        [Fact]
        public async Task SyncWorker_SendsPostponedPaymentAndMarksItTransfered()
        {
            var terminal = await LoggedIn(NewTerminal());
            // Made offline six minutes ago, so it is stored New; one sync pass sends it and marks
            // it Transfered with a server id of at least 1000, leaving 1000 − 40 = 960.
            var offline = terminal.Payments.DoPay(DateTime.Now.AddMinutes(-6), "66123456", "40", User, true);
            Assert.Equal(PaymentResult.ErrCommun, offline.Result);

            await RunOneSyncPass(terminal);

            var payment = Assert.Single(terminal.All<Payment>());
            Assert.Equal(PaymentStatus.Transfered, payment.Status);
            Assert.True(payment.PayId >= 1000);
            Assert.Equal(960f, await terminal.Commands.BalanceAsync());
        }

        [Fact]
        public async Task TcpChannel_LoginAndBalance_GoThroughTheUdpProxy()
        {
            // The Tcp channel goes through ProxyCommunication to the server's UDP side on the same
            // port and must give the same answers as HTTP: the login route before login, then the
            // redirect, the user name and the balance.
            var terminal = NewTerminal(ServerChannelType.Tcp);

            Assert.True(IsLoginRoute(await terminal.Commands.BalanceAsync()));
            Assert.True(((ServerUri)await terminal.LoginAsync()).EqualTo("site", "index"));
            Assert.Equal(User, terminal.Cookies.GetUserName());
            Assert.Equal(1000f, await terminal.Commands.BalanceAsync());
        }

        /// <summary>
        /// Answers every request with the same preset task.
        /// </summary>
        private sealed class SilentProxy : IProxyCommunication
        {
            public Task<byte[]> Answer;
            public Task<byte[]> SendAsync(byte[] request) => Answer;
        }

        [Fact]
        public void TcpChannel_NoAnswer_PostponesThePaymentWithTheReason()
        {
            // ProxyCommunication gives null when no answer comes; HttpClient turns a call that
            // outlives its timeout into a cancellation.
            foreach (var answer in new[] { Task.FromResult<byte[]>(null), Task.FromCanceled<byte[]>(new CancellationToken(true)) })
            {
                // Each case gets its own terminal; a null answer and a cancelled task are both
                // expected to give ErrUnknown with the postponing message and leave the payment
                // New.
                var terminal = NewTerminal(ServerChannelType.Tcp, new SilentProxy { Answer = answer });

                var result = terminal.Payments.DoPay(DateTime.Now, "61234567", "15", User, false);

                Assert.Equal((PaymentResult.ErrUnknown, "Сервер не ответил. Платеж отложен"), (result.Result, result.Description));
                Assert.Equal(PaymentStatus.New, Assert.Single(terminal.All<Payment>()).Status);
            }
        }
    }
}

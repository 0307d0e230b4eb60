// The screens MainActivity opens and the Bluetooth printer, run as a user would through the host
// (stubs/DroidHost) against the payment-site stand-in (stubs/PayServer).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DorvaRa.DroidHost;
using DorvaRa.PayStandIn;
using Xunit;

namespace DorvaRa.Tests
{
    /// <summary>
    /// Shares the DroidHost collection with AppJobsTests, whose definition turns off parallel runs,
    /// so no two tests drive the host at once.
    /// </summary>
    [Collection("DroidHost")]
    public class AppScreensTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own data folder; StartApp
        /// reuses it across restarts and Dispose deletes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dorvara-screens-" + Guid.NewGuid().ToString("N"));
        private readonly int port;
        private PayServer server;
        private Host host;

        public AppScreensTests()
        {
            // Port 0 lets the OS pick a free loopback port; the listener stops at once so
            // PayServer can bind the same number later, and the app's site address uses it even
            // while no server runs.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public void Dispose()
        {
            host?.Stop();
            server?.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private void StartServer()
        {
            server = new PayServer(port, new[] { new PayUser("operator", "secret", 1000m) });
            server.Start();
        }

        private void StartApp(string bluetooth = "on")
        {
            // Stops any earlier run first; the new run reuses the data folder, so saved settings,
            // the printer choice and stored payments carry over, and the app is offline until
            // StartServer runs.
            host?.Stop();
            host = Host.Start(new[] { "--data", folder, "--site", $"http://127.0.0.1:{port}", "--bluetooth", bluetooth });
        }

        /// <summary>Lets the UI loop run until the screen (or what was printed) shows the text.</summary>
        private string WaitFor(string text)
        {
            // Polls instead of sleeping a fixed time: each miss checks the 15 second limit, then
            // lets the UI loop run 0.2 seconds more. The text may match the screen dump or any
            // line the host wrote, which is where printer and dialog lines show up.
            var clock = Stopwatch.StartNew();
            string screen;
            // The assignment keeps the latest screen for the failure message and the return value;
            // a match found only in the output returns a screen without the text.
            while (!(screen = host.Execute("screen")).Contains(text) && !host.Output.Any(x => x.Contains(text)))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), $"no \"{text}\" in:\n{screen}");
                host.Execute("wait 0.2");
            }
            return screen;
        }

        private void Login(string password = "secret")
        {
            WaitFor("# Вход");
            host.Execute("type editUserName operator");
            host.Execute($"type editPassword {password}");
            host.Execute("tap btnLogin");
        }

        private void Pay(string number, string sum)
        {
            // The first ok takes the number, the second takes the sum and opens the confirmation,
            // and the third confirms; the method does not wait for the result.
            host.Execute($"type editText {number}");
            host.Execute("tap btnok");
            host.Execute($"type editTextSum {sum}");
            host.Execute("tap btnok");
            host.Execute("tap btnok");
        }

        private void ChoosePrinter()
        {
            // Saves the printer choice in a run of its own; callers then restart the app, which
            // reads the choice back from the data folder.
            StartApp();
            host.Execute("tap settingsMenu");
            host.Execute("set spinPrinter Printer58");
            host.Execute("tap btnSave");
            host.Execute("back");
        }

        [Fact]
        public void LoginShowsServerErrorsThenLogsInAndLogsOut()
        {
            StartServer();
            StartApp();

            Login("wrong");
            WaitFor("tvLoginErrors TextView \"Неверное имя пользователя или пароль.\"");

            Login();
            string main = WaitFor("\"Баланс 1000.00\"");
            Assert.StartsWith("# DorvaRa [operator]", main);

            host.Execute("tap logoutMenu");
            host.Execute("dialog ok");
            WaitFor("# Вход");
        }

        [Fact]
        public void PaymentsListShowsPostponedAndPaidPayments()
        {
            StartApp();
            Pay("61234567", "15");
            WaitFor("\"Отложеных 1\"");

            StartServer();
            StartApp();
            Login();
            WaitFor("\"Баланс 1000.00\"");
            host.Execute("tap btnok");
            Pay("66123456", "20");
            string result = WaitFor("Платеж проведен");
            // 1000 is the payment id the server gave, not the balance.
            Assert.Contains("tvID TextView \"1000\"", result);

            host.Execute("tap btnok");
            host.Execute("tap paymentsMenu");
            // The paid row's status cells fill in once the synchronizer has read the server's listing.
            string list = WaitFor("66123456 | 20 | O | O | T");
            // The later, paid payment is listed first with its server id and filled status cells;
            // the postponed one has id 0 and question marks. Numbers starting 61 show as TMCell
            // and 66 as MTS.
            Assert.Matches(@"row 0: 1000 \| MTS \| .* \| 66123456 \| 20 \| O \| O \| T", list);
            Assert.Matches(@"row 1: 0 \| TMCell \| .* \| 61234567 \| 15 \| \? \| \? \|", list);
        }

        [Fact]
        public void DailyReportOfTodayCountsThePayment()
        {
            StartServer();
            StartApp();
            Login();
            WaitFor("\"Баланс 1000.00\"");
            Pay("61234567", "15");
            WaitFor("Платеж проведен");

            host.Execute("tap btnok");
            host.Execute("tap dailyReportMenu");
            WaitFor($"datePicker DatePicker {DateTime.Today:dd.MM.yyyy}");
            host.Execute("dialog ok");
            WaitFor("Всего: платежей 1, на сумму 15.00");
        }

        [Fact]
        public void SettingsAreSavedRepairedAndShownAfterRestart()
        {
            StartApp();
            host.Execute("tap settingsMenu");
            // 120 is kept, while 500 for the cleaning period is expected back as 7 after the
            // restart; the unchecked signing voucher stays off and the untouched client voucher
            // stays on.
            host.Execute("type editHttpTimeOut 120");
            host.Execute("type editCleanPaymentsPeriod 500");
            host.Execute("set chkPrintSigningVoucher false");
            host.Execute("tap btnSave");

            StartApp();
            host.Execute("tap settingsMenu");
            string settings = host.Execute("screen");
            Assert.Contains("editHttpTimeOut EditText \"120\"", settings);
            Assert.Contains("editCleanPaymentsPeriod EditText \"7\"", settings);
            Assert.Contains("chkPrintSigningVoucher CheckBox \"Печатать чек для подписи\" false", settings);
            Assert.Contains("chkPrintClientVoucher CheckBox \"Печатать чек клиента\" true", settings);
        }

        [Fact]
        public void PayingPrintsTheSigningAndTheClientVoucher()
        {
            ChoosePrinter();
            StartServer();

            StartApp();
            Login();
            WaitFor("\"Баланс 1000.00\"");
            WaitFor("imgPrinterStatus ImageView @drawable/connected");
            Pay("66123456", "20");
            WaitFor("Платеж проведен");
            WaitFor("[printer] Чек клиента");

            // The signing voucher must come before the client one, and number and sum each appear
            // twice, once per voucher; the date is checked only in the client voucher's part.
            string printed = string.Join("\n", host.PrinterLines);
            int client = printed.IndexOf("Чек клиента");
            Assert.InRange(printed.IndexOf("Чек для подписи"), 0, client);
            Assert.Equal(2, printed.Split("Номер: 66123456").Length - 1);
            Assert.Equal(2, printed.Split("Сумма: 20.00").Length - 1);
            Assert.Contains($"Дата: {DateTime.Today:dd.MM.yyyy}", printed.Substring(client));
        }

        [Fact]
        public void BluetoothOffAndEnableRequestDeniedShowsTheWarning()
        {
            ChoosePrinter();

            StartApp("off");
            WaitFor("[dialog] Приложение запрашивает разрешение на включение Bluetooth");
            host.Execute("dialog cancel");
            Assert.Equal(new[] { "Для печати нужно включить Bluetooth" }, host.Toasts);
            Assert.Contains("@drawable/not_connected", host.Execute("screen"));
        }
    }
}

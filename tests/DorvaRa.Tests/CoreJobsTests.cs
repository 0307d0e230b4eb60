/*
 * Runs the core classes directly, with no server or app: offline payment storage and the
 * double-pay check, settings storage and repair, cookie storage, the length and CRC header of
 * voucher files, number and sum rules, and voucher printing into printer bytes. Tests needing
 * storage call NewSession, which puts a database in a folder unique to the test instance, and
 * Dispose removes it. Printing goes to RecordingPort, which keeps every written byte array for
 * decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.Exceptions;
using DorvaRa.Core.Helpers;
using DorvaRa.Core.Models;
using DorvaRa.Core.PersistenceModel;
using DorvaRa.Core.Services;
using DorvaRa.Core.Services.Printing;
using Xunit;

namespace DorvaRa.Tests
{
    public class CoreJobsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dorvara-" + Guid.NewGuid().ToString("N"));

        private class TempPlatform : IDataStoragePlatform
        {
            public string DbPath { get; set; }
        }

        /// <summary>
        /// A printer port that reports Connected, accepts any device and records each Write; Result
        /// lets a test make writes fail.
        /// </summary>
        private class RecordingPort : IPrintingCommunicationService
        {
            public readonly List<byte[]> Writes = new List<byte[]>();
            public bool Result = true;
            public IEnumerable<string> Devices => new string[0];
            public PrintingCommunicationState State => PrintingCommunicationState.Connected;
            public event EventHandler<PrintingCommunicationStateChangedEventArgs> OnDeviceStatusChanged { add { } remove { } }
            public bool Start(string deviceName) => true;
            public void Stop() { }
            public void Dispose() { }
            public bool Write(byte[] data) { Writes.Add(data); return Result; }
        }

        private DbSession NewSession()
        {
            Directory.CreateDirectory(folder);
            return new DbSession(new TempPlatform { DbPath = folder });
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Builds the layout DownloadFileHelper.Check is expected to accept: payload length as 4
        /// bytes, CRC-32 of the payload as 4 bytes, both in the machine's byte order, then the
        /// payload; a 5-byte payload gives a 13-byte file.
        /// </summary>
        private static byte[] WithHeader(byte[] payload)
        {
            return BitConverter.GetBytes((uint)payload.Length)
                .Concat(BitConverter.GetBytes(Crc32Helper.Calc(payload)))
                .Concat(payload).ToArray();
        }

        [Fact]
        public void OfflinePaymentIsStoredAndItsRepeatRefused()
        {
            var session = NewSession();
            var service = new PaymentService(session, serverCommands: null);
            DateTime now = DateTime.Now;

            // Spaces in the number are dropped: it is stored as 61234567, with sum 10 and status
            // New.
            PayResultModel result = service.DoPay(now, "61 234 567", "10", "user", offLine: true);

            Assert.Equal(PaymentResult.ErrCommun, result.Result);
            Assert.Equal("Нет связи. Платеж отложен", result.Description);
            using (var db = session.CreateConnection())
            {
                Payment payment = Assert.Single(db.Table<Payment>().ToList());
                Assert.Equal(PaymentStatus.New, payment.Status);
                Assert.Equal(61234567L, payment.PayNumber);
                Assert.Equal(10.0, payment.PaySum);
            }
            // The same number and sum one minute later is refused with DoublePayException, even
            // offline.
            Assert.Throws<DoublePayException>(() => service.DoPay(now.AddMinutes(1), "61234567", "10", "user", offLine: true));
        }

        [Fact]
        public void SettingsAreSavedReloadedAndRepaired()
        {
            var service = new GlobalSettingsService(NewSession());
            var site = new Uri("https://pay.example:8443");
            // Arguments in order, as the checks below read them back: site, HTTP timeout, cleaning
            // period in days, last user name, a string not checked here, login on every run,
            // printer, signing voucher, client voucher and channel.
            service.SaveSettings(new GlobalSettings(site, TimeSpan.FromSeconds(60), 30, "user", "pw", false, "BT-58", false, true, ServerChannelType.Tcp));

            GlobalSettings kept = service.LoadSettings();
            Assert.Equal(TimeSpan.FromSeconds(60), kept.HttpTimeOut);
            Assert.Equal(30, kept.CleanPaymentsPeriodInDays);
            Assert.False(kept.LoginOnEveryRun);

            // 5 seconds and 500 days are expected back as 45 seconds and 7 days, and login on
            // every run as true, while the other checked fields keep their saved values.
            service.SaveSettings(new GlobalSettings(site, TimeSpan.FromSeconds(5), 500, "user", "pw", false, "BT-58", false, true, ServerChannelType.Tcp));

            GlobalSettings repaired = service.LoadSettings();
            Assert.Equal(TimeSpan.FromSeconds(45), repaired.HttpTimeOut);
            Assert.Equal(7, repaired.CleanPaymentsPeriodInDays);
            Assert.True(repaired.LoginOnEveryRun);
            Assert.Equal(site, repaired.SiteAddress);
            Assert.Equal("user", repaired.LastUserName);
            Assert.Equal("BT-58", repaired.Printer);
            Assert.False(repaired.PrintSigningVoucher);
            Assert.True(repaired.PrintClientVoucher);
            Assert.Equal(ServerChannelType.Tcp, repaired.ChannelType);
        }

        [Fact]
        public void CookiesAreStoredAndTheUserNameReadBack()
        {
            var service = new CookieService(NewSession());
            var site = new Uri("https://pay.example/");
            // The identity cookie is stored URL-escaped; GetUserName is expected to find "admin"
            // inside it.
            string identity = Uri.EscapeDataString("a:2:{i:0;s:5:\"admin\";i:1;i:2592000;}");
            var container = new CookieContainer();
            container.Add(site, new System.Net.Cookie("PHPSESSID", "s1"));
            container.Add(site, new System.Net.Cookie("_identity", identity) { Expires = DateTime.Now.AddDays(30) });

            service.StoreCookieContainer(site, container);

            Assert.Equal("admin", service.GetUserName());
            var loaded = new CookieContainer();
            service.LoadCookieContainer(site, loaded);
            CookieCollection cookies = loaded.GetCookies(site);
            Assert.Equal("s1", cookies["PHPSESSID"]?.Value);
            Assert.Equal(identity, cookies["_identity"]?.Value);

            service.ClearCookies();
            Assert.Null(service.GetUserName());
        }

        [Fact]
        public void VoucherFileIsAcceptedOrRefusedByLengthAndCrc()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 1 to 9, pinning
            // Calc to that algorithm.
            Assert.Equal(0xCBF43926u, Crc32Helper.Calc(Encoding.ASCII.GetBytes("123456789")));
            byte[] file = WithHeader(Encoding.UTF8.GetBytes("Чек {PayNumber}"));
            Assert.True(DownloadFileHelper.Check(file));

            // One extra byte breaks the length field; flipping a bit at index 10, the third
            // payload byte after the 8 header bytes, keeps the length but breaks the CRC.
            Assert.False(DownloadFileHelper.Check(file.Concat(new byte[] { 0 }).ToArray()));
            byte[] flipped = (byte[])file.Clone();
            flipped[10] ^= 0x01;
            Assert.False(DownloadFileHelper.Check(flipped));
        }

        [Fact]
        public void PayNumberRulesAcceptEightDigitsFrom60To70()
        {
            var validator = new PayNumberValidator();
            // Spaces are ignored; eight digits are needed and the first two must lie in 60 to 70,
            // with 60 to 65 typed TMCell and 66 to 70 MTS, while 71 throws. IsValid gives false
            // for null, while Validate throws with the message.
            Assert.True(validator.IsValid("61 234 567"));
            Assert.False(validator.IsValid("51234567"));
            Assert.False(validator.IsValid("6123456"));
            Assert.False(validator.IsValid(null));
            Assert.Equal("Неправильный номер", Assert.Throws<PayNumberException>(() => validator.Validate("6123456a")).Message);

            Assert.Equal(PayType.TMCell, PayTypeHelper.GetFromPayNumber("60000000"));
            Assert.Equal(PayType.TMCell, PayTypeHelper.GetFromPayNumber("65999999"));
            Assert.Equal(PayType.MTS, PayTypeHelper.GetFromPayNumber("66000000"));
            Assert.Equal(PayType.MTS, PayTypeHelper.GetFromPayNumber("70999999"));
            Assert.Throws<PayTypeException>(() => PayTypeHelper.GetFromPayNumber("71000000"));
        }

        [Theory]
        [InlineData("150", "Недостаточно средств на балансе")]
        [InlineData("0", "Сумма меньше или равна нулю")]
        [InlineData("1,5", "Неправильная сумма")]
        [InlineData("99.50", null)]
        public void PaySumRules(string sum, string error)
        {
            // Checked against a balance of 100: 150 is over it, 0 is not positive, a comma is
            // refused as a decimal separator, and 99.50 passes. The last check makes sure a valid
            // sum throws nothing at all.
            var ex = Record.Exception(() => new PaySumValidator().Validate(sum, 100f));
            Assert.Equal(error, (ex as PaySumException)?.Message);
            if (error == null)
                Assert.Null(ex);
        }

        [Fact]
        public void VoucherIsPrintedFromTemplateIntoPrinterBytes()
        {
            var port = new RecordingPort();
            var vouchers = new VoucherReportService(new PrintingService(port));
            byte[] template = WithHeader(Encoding.UTF8.GetBytes("{PayTypeName} {PayNumber}\r\nСумма: {PaySum}\n{PayTimestamp}"));
            var p = new PrintPayParams
            {
                PayTypeName = "Altyn-Asyr",
                PayNumber = "61234567",
                PaySum = 10.5,
                PayTimestamp = new DateTime(2024, 3, 5, 14, 7, 9),
                PayID = -1,
            };

            Assert.True(vouchers.PrintVoucherFromTemplate(template, p));

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string printed = Encoding.GetEncoding(866).GetString(port.Writes.SelectMany(w => w).ToArray());
            Assert.Contains("Altyn-Asyr 61234567\n", printed);
            Assert.Contains("Сумма: 10.50\n", printed);
            Assert.Contains("05.03.2024 14:07:09\n", printed);
            Assert.DoesNotContain("\r", printed);
            // The first write opens with ESC t 17 and ESC ! 0, the ESC/POS character table and
            // print mode commands; everything after the third write is ESC d 3, feeding three
            // lines, then the GS V cut command.
            Assert.Equal(new byte[] { 0x1B, 0x74, 17, 0x1B, 0x21, 0 }, port.Writes[0].Take(6));
            Assert.Equal(new byte[] { 0x1B, 0x64, 3, 0x1D, 0x56, 0x42, 0 }, port.Writes.Skip(3).SelectMany(w => w));

            port.Writes.Clear();
            // A null template prints nothing and gives false; a port whose writes fail gives false
            // as well.
            Assert.False(vouchers.PrintVoucherFromTemplate(null, p));
            Assert.Empty(port.Writes);
            port.Result = false;
            Assert.False(vouchers.PrintVoucherFromTemplate(template, p));
        }
    }
}

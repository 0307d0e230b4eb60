// The app's jobs run as a user would: the Android app's sources on the Android stand-in through
// the host (stubs/DroidHost), tapping the screen.
using System;
using System.IO;
using DorvaRa.DroidHost;
using Xunit;

namespace DorvaRa.Tests
{
    /// <summary>The host's Android stand-in is static (one app per process): these run one at a time.</summary>
    [CollectionDefinition("DroidHost", DisableParallelization = true)]
    public class DroidHostCollection { }

    [Collection("DroidHost")]
    public class AppJobsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dorvara-app-" + Guid.NewGuid().ToString("N"));
        private readonly Host host;

        public AppJobsTests()
        {
            // Nothing listens on port 1, so the app is offline.
            host = Host.Start(new[] { "--data", folder, "--site", "http://127.0.0.1:1", "--bluetooth", "on" });
        }

        public void Dispose()
        {
            host.Stop();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private void Type(string keys, string ok = "tap btnok")
        {
            foreach (char key in keys)
                host.Execute($"tap btn{key}");
            host.Execute(ok);
        }

        [Fact]
        public void OfflinePaymentFromTheKeypadIsPostponed()
        {
            string main = host.Execute("screen");
            Assert.Contains("[Offline]", main.Split('\n')[0]);
            Assert.Contains("\"Баланс 0.00\"", main);
            Assert.Contains("\"Отложеных 0\"", main);

            Type("61234567");
            Type("15");
            string confirm = host.Execute("screen");
            Assert.Contains("tvPayNumber TextView \"61234567\"", confirm);
            Assert.Contains("tvPaySum TextView \"15\"", confirm);

            host.Execute("tap btnok");
            string result = host.Execute("screen");
            Assert.Contains("tvPayResult TextView \"Нет связи. Платеж отложен\"", result);

            host.Execute("tap btnok");
            string back = host.Execute("screen");
            Assert.Contains("\"Отложеных 1\"", back);
            Assert.Contains("editText EditText \"\"", back);
            Assert.Empty(host.Toasts);
            Assert.DoesNotContain(host.Output, line => line.StartsWith("[crash]"));
        }

        [Fact]
        public void RefusedNumberShowsItsToast()
        {
            Type("1234");
            Assert.Equal(new[] { "Неправильный номер" }, host.Toasts);
            Assert.Contains("editText EditText \"1234\"", host.Execute("screen"));
        }
    }
}

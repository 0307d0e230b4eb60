using System.Globalization;
using System.Linq;
using System.Text;
using DorvaRa.Core.Helpers;

namespace DorvaRa.Core.Services.Printing
{
    /// <summary>
    /// Prints a voucher from a downloaded template: an 8-byte header (payload length, CRC-32) and
    /// a UTF-8 payload of "\n"-separated lines with {Field} placeholders.
    /// </summary>
    public class VoucherReportService : IVoucherReportService
    {
        private readonly IPrintingService printingService;

        public VoucherReportService(IPrintingService printingService)
        {
            this.printingService = printingService;
        }

        /// <summary>
        /// A missing or damaged template prints nothing and returns false; otherwise every line is
        /// printed and true means every printer call succeeded.
        /// </summary>
        public bool PrintVoucherFromTemplate(byte[] templateData, PrintPayParams printPayParams)
        {
            if (!DownloadFileHelper.Check(templateData))
                return false;

            string payload = Encoding.UTF8.GetString(templateData.Skip(4 + 4).ToArray());
            bool ok = true;
            foreach (string line in payload.Split('\n'))
            {
                ok &= this.printingService.PrintStroke(Fill(line.TrimEnd('\r'), printPayParams), 0);
            }

            ok &= this.printingService.DocumentEnd(false);
            return ok;
        }

        private static string Fill(string line, PrintPayParams p)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            return new StringBuilder(line)
                .Replace("{PayTypeName}", p.PayTypeName)
                .Replace("{PayNumber}", p.PayNumber)
                .Replace("{PaySum}", p.PaySum.ToString("0.00", ic))
                .Replace("{TransferedSum}", p.TransferedSum.ToString("0.00", ic))
                .Replace("{PayTimestamp}", p.PayTimestamp.ToString("dd.MM.yyyy HH:mm:ss", ic))
                .Replace("{PayID}", p.PayID.ToString(ic))
                .Replace("{SessionID}", p.SessionID)
                .ToString();
        }
    }
}

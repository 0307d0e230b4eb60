using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DorvaRa.Core.Services.Printing
{
    /// <summary>
    /// ESC/POS commands for a 58 mm receipt printer; each member sends its bytes in one Write and
    /// returns the Write result.
    /// </summary>
    public class PrintingService : IPrintingService
    {
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;

        private static readonly Encoding textEncoding = CreateTextEncoding();

        private readonly IPrintingCommunicationService printingCommunicationService;

        private byte[] graphic;
        private int graphicSizeX;
        private int graphicSizeY;

        public PrintingService(IPrintingCommunicationService printingCommunicationService)
        {
            this.printingCommunicationService = printingCommunicationService;
        }

        /// <summary>
        /// Code page 866 is not built into .NET Core, so the code-pages provider is registered
        /// once, when the class is first used.
        /// </summary>
        private static Encoding CreateTextEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(866);
        }

        public int PrintLineLength => 32;

        /// <summary>
        /// Selects code table 17 (PC866) and print mode nFontType, then prints the text and a line
        /// feed.
        /// </summary>
        public bool PrintStroke(string text, int nFontType)
        {
            byte[] header = { ESC, 0x74, 17, ESC, 0x21, (byte)nFontType };
            byte[] body = textEncoding.GetBytes(text ?? string.Empty);
            return Write(header.Concat(body).Concat(new byte[] { 0x0A }).ToArray());
        }

        /// <summary>
        /// Allocates an empty raster of sizeX bytes (8 dots each) by sizeY lines.
        /// </summary>
        public bool SetGraphicSize(int sizeX, int sizeY)
        {
            if (sizeX <= 0 || sizeY <= 0 || sizeX > 0xFFFF || sizeY > 0xFFFF)
                return false;

            this.graphicSizeX = sizeX;
            this.graphicSizeY = sizeY;
            this.graphic = new byte[sizeX * sizeY];
            return true;
        }

        /// <summary>
        /// Copies lineSize bytes of line into raster line lineNumber; nothing is sent.
        /// </summary>
        public bool LoadGraphic(byte[] line, byte lineNumber, byte lineSize)
        {
            if (this.graphic == null || line == null || lineNumber >= this.graphicSizeY
                || lineSize > this.graphicSizeX || lineSize > line.Length)
                return false;

            Array.Copy(line, 0, this.graphic, lineNumber * this.graphicSizeX, lineSize);
            return true;
        }

        /// <summary>
        /// Prints raster lines lineStart to lineEnd inclusive as one GS v 0 block.
        /// </summary>
        public bool PrintGraphic(byte lineStart, byte lineEnd)
        {
            if (this.graphic == null || lineStart > lineEnd || lineEnd >= this.graphicSizeY)
                return false;

            int lines = lineEnd - lineStart + 1;
            byte[] header = { GS, 0x76, 0x30, 0x00, (byte)this.graphicSizeX, (byte)(this.graphicSizeX >> 8), (byte)lines, (byte)(lines >> 8) };
            var data = this.graphic.Skip(lineStart * this.graphicSizeX).Take(lines * this.graphicSizeX);
            return Write(header.Concat(data).ToArray());
        }

        /// <summary>
        /// Codes longer than 13 digits are refused without sending anything.
        /// </summary>
        public bool BarCodeEAN13(ulong code)
        {
            if (code > 9999999999999UL)
                return false;

            byte[] digits = Encoding.ASCII.GetBytes(code.ToString("D13", CultureInfo.InvariantCulture));
            return Write(new byte[] { GS, 0x6B, 2 }.Concat(digits).Concat(new byte[] { 0 }).ToArray());
        }

        public bool PrintAndPaperFeedRows(byte rows)
        {
            return Write(new byte[] { ESC, 0x64, rows });
        }

        /// <summary>
        /// includeReklam is ignored: there is no advertising text to print, so every document ends
        /// the same way.
        /// </summary>
        public bool DocumentEnd(bool includeReklam)
        {
            return PrintAndPaperFeedRows(3) && PaperCut(false, 0);
        }

        /// <summary>
        /// GS V 65 (full) or 66 (partial): the paper is fed Feeds rows, then cut.
        /// </summary>
        public bool PaperCut(bool full, byte Feeds)
        {
            return Write(new byte[] { GS, 0x56, (byte)(full ? 0x41 : 0x42), Feeds });
        }

        public bool Beep()
        {
            return Write(new byte[] { ESC, 0x42, 1, 1 });
        }

        private bool Write(byte[] data)
        {
            return this.printingCommunicationService.Write(data);
        }
    }
}

/*
 * Printer command contract covering text lines by font type, graphics loaded line by line then
 * printed over a line range, EAN-13 barcodes, feed, cut, beep and document end, each returning
 * success.
 */
namespace DorvaRa.Core.Services.Printing
{
    public interface IPrintingService
    {
        int PrintLineLength { get; }
        bool PrintStroke(string text, int nFontType);
        bool SetGraphicSize(int sizeX, int sizeY);
        bool LoadGraphic(byte[] line, byte lineNumber, byte lineSize);
        bool PrintGraphic(byte lineStart, byte lineEnd);
        bool BarCodeEAN13(ulong code);
        bool PrintAndPaperFeedRows(byte rows);
        bool DocumentEnd(bool includeReklam);
        bool PaperCut(bool full, byte Feeds);
        bool Beep();
    }
}

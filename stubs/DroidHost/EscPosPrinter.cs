// Part of the host stand-in, not rebuilt from any printer's firmware: reads the ESC/POS bytes the
// app sends to the Bluetooth printer and gives each printed text line (code page 866) to a person.
using System;
using System.Collections.Generic;
using System.Text;

namespace DorvaRa.DroidHost
{
    public class EscPosPrinter
    {
        const byte ESC = 0x1B, GS = 0x1D, LF = 0x0A;

        readonly Action<string> print;
        readonly List<byte> pending = new List<byte>();
        readonly List<byte> line = new List<byte>();
        readonly Encoding cp866;

        public EscPosPrinter(Action<string> print)
        {
            this.print = print;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            cp866 = Encoding.GetEncoding(866);
        }

        public void Feed(byte[] data)
        {
            lock (pending)
            {
                pending.AddRange(data);
                int used;
                while (pending.Count > 0 && (used = Command()) > 0)
                    pending.RemoveRange(0, used);
            }
        }

        void Out(string text) => print($"[printer] {text}");

        void EndLine()
        {
            Out(cp866.GetString(line.ToArray()));
            line.Clear();
        }

        byte At(int i) => pending[i];

        /// <summary>Handles the command at the start of pending; returns its length, or 0 while it is incomplete.</summary>
        int Command()
        {
            int n = pending.Count;
            byte b = At(0);
            if (b == LF) { EndLine(); return 1; }
            if (b == ESC)
            {
                if (n < 2) return 0;
                switch (At(1))
                {
                    case 0x40: return 2;                                                   // ESC @ initialize
                    case 0x74: case 0x21: return n < 3 ? 0 : 3;                             // ESC t n code page, ESC ! n mode
                    case 0x64:                                                              // ESC d n feed
                        if (n < 3) return 0;
                        if (line.Count > 0) EndLine();
                        for (int i = 0; i < At(2); i++) Out(string.Empty);
                        return 3;
                    case 0x42:                                                              // ESC B n t beep
                        if (n < 4) return 0;
                        Out("(beep)");
                        return 4;
                    default: Out($"(ESC 0x{At(1):X2})"); return 2;
                }
            }
            if (b == GS)
            {
                if (n < 3) return 0;
                switch (At(1))
                {
                    case 0x56:                                                              // GS V m [n] cut
                        int cut = At(2) == 0x41 || At(2) == 0x42 ? 4 : 3;
                        if (n < cut) return 0;
                        if (line.Count > 0) EndLine();
                        Out(At(2) == 0x41 || At(2) == 0x00 || At(2) == 0x30 ? "---- cut ----" : "---- partial cut ----");
                        return cut;
                    case 0x6B:                                                              // GS k m data NUL: barcode
                        int end = pending.IndexOf(0, 3);
                        if (end < 0) return 0;
                        Out($"(EAN-13 {Encoding.ASCII.GetString(pending.GetRange(3, end - 3).ToArray())})");
                        return end + 1;
                    case 0x76:                                                              // GS v 0 m xL xH yL yH data: raster
                        if (n < 8) return 0;
                        int x = At(4) + At(5) * 256, y = At(6) + At(7) * 256;
                        if (n < 8 + x * y) return 0;
                        Out($"(raster {x * 8}x{y} dots)");
                        return 8 + x * y;
                    default: Out($"(GS 0x{At(1):X2})"); return 2;
                }
            }
            if (b != 0x0D) line.Add(b);
            return 1;
        }
    }
}

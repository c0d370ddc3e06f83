using System;
using System.Collections.Generic;
using System.Text;
using ZXing;

namespace jalrobex.ExportTool.Domain
{
    /// <summary>
    /// Draws a signature's data as a 2D code in the terminal, two rows of modules to a line of text characters.
    /// </summary>
    public static class TwoDCode
    {
        public static void QR_TextChars(string data, int size, bool invert)
        {
            TextChars(BarcodeFormat.QR_CODE, data, size, invert);
        }

        public static void AZTEC_TextChars(string data, int size, bool invert)
        {
            TextChars(BarcodeFormat.AZTEC, data, size, invert);
        }

        // size is the width and height asked of the encoder; invert draws the light modules, for a dark terminal.
        private static void TextChars(BarcodeFormat format, string data, int size, bool invert)
        {
            var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.CHARACTER_SET, "UTF-8" } };
            var matrix = new MultiFormatWriter().encode(data, format, size, size, hints);
            var text = new StringBuilder();
            for (int y = 0; y < matrix.Height; y += 2)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    bool top = matrix[x, y] != invert;
                    bool bottom = (y + 1 < matrix.Height && matrix[x, y + 1]) != invert;
                    text.Append(top ? (bottom ? '█' : '▀') : (bottom ? '▄' : ' '));
                }
                text.AppendLine();
            }
            Console.WriteLine(text);
        }
    }
}

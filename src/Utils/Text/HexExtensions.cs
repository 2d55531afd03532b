using System;
using System.Linq;
using System.Text;

namespace QBAT.Utils.Text
{
    /// <summary>
    /// Hex text conversions (the BIN init-command formats).
    /// </summary>
    public static class HexExtensions
    {
        /// <summary>
        /// Turns hex text, two digits a character and whitespace between ignored, into the text it
        /// encodes: "50 52 49 4E 54" gives "PRINT".
        /// </summary>
        public static string FromHex(this string hex)
        {
            string digits = new string(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());
            StringBuilder text = new StringBuilder(digits.Length / 2);
            for (int i = 0; i + 1 < digits.Length; i += 2)
            {
                text.Append((char)Convert.ToByte(digits.Substring(i, 2), 16));
            }
            return text.ToString();
        }
    }
}

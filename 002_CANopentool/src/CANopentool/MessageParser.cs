using System;
using System.Collections.Generic;
using System.Text;

namespace CANopentool
{
    /// <summary>
    /// Use to parse a line of input text to create a StdCanMessage
    /// First term needs to be the ID
    /// Second term, if exists, needs to be the 8 bytes of data in hex text
    /// If second term doesn't exist, then StdCanMessage.data will be a zero-length array.
    /// StdCanMessage.Length will equal the number of bytes used for data, if any.
    /// </summary>
    public static class MessageParser
    {
        /// <summary>
        /// Never returns null for the data. Empty, null or badly formed text gives ID 0 and a
        /// zero-length data array, so length is 0.
        /// </summary>
        public static StdCanMessage ToStdCanMessage(string msgAsStr)
        {
            short idForMsg;
            byte[] dataForMsg;

            // ParseMsgData always sets dataForMsg to a non-null array, so reading
            // dataForMsg.Length below cannot fail.
            ParseMsgData(msgAsStr, out idForMsg, out dataForMsg);

            var stdMsg = new StdCanMessage
                {
                    id = idForMsg,
                    data = dataForMsg,
                    length = (short) dataForMsg.Length
                };

            return stdMsg;
        }

        /// <summary>
        /// WILL NOT throw exceptions if bad string format.
        /// </summary>
        /// <param name="msgAsStr"></param>
        /// <param name="idForMsg"></param>
        /// <param name="dataForMsg"></param>
        private static void ParseMsgData(string msgAsStr, 
                                         out short /* UInt16 */ idForMsg, 
                                         out byte[] dataForMsg)
        {
            // Out parameters must be set on every path. They start at ID 0 and null data, so a
            // missing or unparsable term falls back to these.
            idForMsg = 0;            
            dataForMsg = null;

            // The ID is everything before the first space and the data is everything after it. The
            // data term may itself hold more spaces.
            IList<string> termList = SplitAtFirstSpace(msgAsStr);

            string idAsStr = termList.Count > 0 ? termList[0] : string.Empty;
            string dataAsStr = termList.Count > 1 ? termList[1] : string.Empty;

            // ID:
            // Is the ID there? If so, use it, if not, use 0.
            short? id = ToInt(idAsStr);
            // If the ID does not parse, it stays 0 rather than making the whole message fail.
            if (id.HasValue) idForMsg = id.Value;

            // Data:
            dataForMsg = FromHexStrToData(dataAsStr);
            // This guard keeps the no-null rule for data even if FromHexStrToData changes.
            if (dataForMsg == null)
                dataForMsg = new byte[0];

            // Keep the ID within the 11-bit standard range:
            if ((idForMsg & ~0x7FF)!=0)
                idForMsg = (short)(idForMsg & 0x07FF);

        }

        /// <summary>
        /// Convert a string to an integer, ASSUMING the string represents
        /// a hex number.
        /// If the string is formed as an unsigned number with either:
        ///     0xABC   or as
        ///     ABC
        ///
        /// Either way, it is interpeted as being a hex number.
        ///
        /// Returns null if the parse fails.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static short? ToInt(string s)
        {
            // Get rid of the '0x' or 'x' prefix
            int xIndex = s.IndexOf("x", StringComparison.InvariantCultureIgnoreCase);            
            // Everything after the first 'x' is kept, so "0x1A" and "x1A" both become "1A". A
            // trailing 'x', as in "12x", leaves an empty string, which fails to parse.
            if (xIndex != -1)
            {
                int firstIndex = xIndex + 1;
                int lastIndex = s.Length - 1;
                int length = 1 + lastIndex - firstIndex;

                s = (length <= 0) ? string.Empty : s.Substring(firstIndex, length);
            }

            System.IFormatProvider formatProvider = null;
            short result;
            // HexNumber allows no sign or prefix, and at most four digits fit a short. "7FF" gives
            // 2047, "FFFF" gives -1 as two's complement, and "10000" fails, so null is returned.
            bool needTryWrap = short.TryParse(s, System.Globalization.NumberStyles.HexNumber, formatProvider, out result);
            if (!needTryWrap) return null;

            return result;
        }
        /// <summary>
        /// If cannot create a byte array because of an invalid format,
        /// simply return a zero-length array.
        /// Not a big deal because ID is the main component of a message's
        /// content, with data being, typically, optional.
        ///
        /// Accepts formats such as:
        ///      12
        ///      34
        ///      56
        ///      78
        ///
        /// and
        ///
        ///      12 34 56 78
        ///
        /// caps-sensitive mixes such as:
        ///       aBcDEf
        ///       
        /// Characters that are not hex digits are skipped.
        /// At most 8 bytes are returned.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static byte[] FromHexStrToData(string s)
        {
            // Output:
            var results = new List<byte>();

            // Form Hex numbers from individual characters:
            int n = s==null ? 0 : s.Length;
            var sByteHolder = new StringBuilder();
            // Hex digits are paired in the order they appear, and every other character is
            // skipped. "12 34 5" gives {0x12, 0x34}, because the lone trailing '5' never completes
            // a byte and is dropped.
            for (int i=0; i < n; ++i)
            {
                char c = s[i];
                char cToUpper = char.ToUpper(c);
                bool isOk = 
                        char.IsDigit(cToUpper)
                    ||  (cToUpper >= 'A' &&  cToUpper <= 'F');
                if (isOk)
                {
                    sByteHolder.Append(cToUpper);
                    // Two upper-case hex digits always parse as a byte, so the TryParse below is
                    // expected to succeed.
                    if (sByteHolder.Length == 2)
                    {
                        string sToConvert = sByteHolder.ToString();
                        sByteHolder.Clear();
                        System.IFormatProvider formatProvider = null;
                        byte convertedByte; // uint8
                        if (byte.TryParse(
                                   sToConvert,
                                   System.Globalization.NumberStyles.HexNumber, 
                                   formatProvider, 
                                   out convertedByte))
                        {
                            results.Add(convertedByte);
                        }
                    }

                }
            }

            // Enforce maximum EVEN IF MORE THAN ONE BYTE is present:
            if (results.Count > 8)
            {
                // Bytes past the eighth are dropped from the end, so the first eight in the text
                // are kept.
                while (results.Count > 8)
                    results.RemoveAt(results.Count - 1);
            }

            byte[] resultsArray = results.ToArray(); // uint8 ea
            return resultsArray;
        }

        // Careful; not the 'fastest' algorithm but possibly the 2nd most portable
        // because it does not rely on Regular Expression (most portable) or char arrays.
        private static IList<string> SplitAtFirstSpace(string msgAsStr)
        {
            var holder = new List<string>();
            // Null, empty or all-whitespace input gives an empty list, and the caller then uses ID
            // 0 with no data.
            if (string.IsNullOrWhiteSpace(msgAsStr)) { return holder; }

            // Only the space character splits the terms. A tab leaves the whole line as the ID
            // term, which then fails to parse.
            int whiteSpace = msgAsStr.IndexOf((char)' ');
            if (whiteSpace==-1)
            {
                holder.Add(msgAsStr);
                return holder;
            }

            int firstIndex = whiteSpace + 1;
            int lastIndex = msgAsStr.Length - 1;
            // A line ending right after its first space, such as "123 ", gives length 0 and an
            // empty data term.
            int length = 1 + lastIndex - firstIndex;
            string dataTerm = 
                (length <= 0) ? string.Empty : msgAsStr.Substring(firstIndex, length);
            string idTerm = msgAsStr.Substring(0, whiteSpace);
            holder.Add(idTerm);
            holder.Add(dataTerm);
            return holder;
        }
    }
}

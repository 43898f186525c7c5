/*
 * Converts text from WinForms controls and plain strings into numbers, and turns numbers and
 * CANopen send results back into text. Two parsing families coexist. The Parse2* methods detect
 * hex only through a lowercase x, found by GetAsHexStr, and return 0 (or clamp) on bad input.
 * NumberParse and its wrappers (HexParse, ToUInt, ToUIntN, GetNumberStatus) accept x in either
 * case, treat bare text containing a-f as hex, and report the notation seen as a NumberStatus. The
 * two static fields are shared, writable settings that change the results of later ToString and
 * ToUIntN calls, and so of GetValueFromTextBox.
 */
using System;
using System.Windows.Forms;
using System.Globalization;

namespace CANopentool
{
    public static class ToolHelpers
    {
        /// <summary>
        /// Minimum count of hex digits ToString writes after 0x; with null no padding happens, so
        /// 10 prints as 0xA instead of 0x0A.
        /// </summary>
        public static int? HexDigitCount = 2;
        /// <summary>
        /// Read by ToUIntN on each call: 0 routes to ToUIntNDirect, any other value to ToUInt, and
        /// both apply the same parsing rules to the same text.
        /// </summary>
        private static int ToUIntNImpl = 1;

        public static int Parse2Int( ComboBox src )
        {
            // A null control reads as empty text, which parses to 0.
            string text = src == null ? string.Empty : src.Text;
            return Parse2Int( text );

        }

        public static int Parse2Int( TextBoxBase src )
        {
            string text = src == null ? string.Empty : src.Text;
            return Parse2Int( text );
        }

        /// <summary>
        /// Parses as long and clamps instead of failing: "3000000000" and "0xFFFFFFFF" (4294967295
        /// as a long) both become int.MaxValue, while unparsable text gives 0.
        /// </summary>
        public static int Parse2Int( string src )
        {
            long min = int.MinValue;
            long max = int.MaxValue;
            long value = Parse2Long( src );
            if( value < min )
            {
                value = min;
            }
            if( value > max )
            {
                value = max;
            }
            return (int)value;
        }

        public static uint Parse2UInt( ComboBox src )
        {
            string text = src == null ? string.Empty : src.Text;
            return Parse2UInt( text );
        }

        public static uint Parse2UInt( TextBoxBase src )
        {
            string text = src == null ? string.Empty : src.Text;
            return Parse2UInt( text );
        }

        /// <summary>
        /// Returns 0 for null, blank or unparsable text. Hex is recognised only when a lowercase x
        /// is present, and the digits after it are parsed, so "0x1F" gives 31. "1F" takes the
        /// decimal path and gives 0, and "-1" is rejected by uint parsing and also gives 0.
        /// </summary>
        public static uint Parse2UInt( string src )
        {
            if( null == src )
            {
                src = string.Empty;
            }

            // Trimming first lets whitespace-only text hit the zero-length check and return 0.
            src = src.Trim();

            int srcLen = src.Length;
            if( srcLen == 0 )
            {
                return 0;
            }
            string hex = GetAsHexStr( src );
            uint result;
            if( hex != null )
            {
                if( false == uint.TryParse( hex, NumberStyles.HexNumber, null, out result ) )
                {
                    result = 0;
                }
            }
            else
            {
                if( false == uint.TryParse( src, out result ) )
                {
                    result = 0;
                }
            }
            return result;
        }


        /// <summary>
        /// Same rules as Parse2UInt over the ulong range, so "0xFFFFFFFFFFFFFFFF" gives
        /// 18446744073709551615.
        /// </summary>
        public static ulong Parse2ULong( string src )
        {
            if( null == src )
            {
                src = string.Empty;
            }

            src = src.Trim();

            int srcLen = src.Length;
            if( srcLen == 0 )
            {
                return 0;
            }
            string hex = GetAsHexStr( src );
            ulong result;
            if( hex != null )
            {
                if( false == ulong.TryParse( hex, NumberStyles.HexNumber, null, out result ) )
                {
                    result = 0;
                }
            }
            else
            {
                if( false == ulong.TryParse( src, out result ) )
                {
                    result = 0;
                }
            }
            return result;

        }

        /// <summary>
        /// Hex digits are read as a 64-bit two's-complement pattern, so "0xFFFFFFFFFFFFFFFF" gives
        /// -1. Only the decimal path accepts a minus sign. Parse2Int builds on this method and
        /// relies on the 0 it returns for failures.
        /// </summary>
        public static long Parse2Long( string src )
        {
            if( null == src )
            {
                src = string.Empty;
            }

            src = src.Trim();

            int srcLen = src.Length;
            if( srcLen == 0 )
            {
                return 0;
            }
            string hex = GetAsHexStr( src );
            long result;
            if( hex != null )
            {
                if( false == long.TryParse( hex, NumberStyles.HexNumber, null, out result ) )
                {
                    result = 0;
                }
            }
            else
            {
                if( false == long.TryParse( src, out result ) )
                {
                    result = 0;
                }
            }
            return result;
        }

        public static uint Parse2UInt( DataGridViewRow src, string srcColumn )
        {
            // The row and the named cell's Value must be non-null, because the value is turned
            // into text with ToString before parsing.
            string text = src.Cells[srcColumn].Value.ToString();
            return Parse2UInt( text );
        }

        /// <summary>
        /// Builds a status message for an operation. A non-empty op is trimmed and followed by a
        /// space, so " write " with RESULT_TIMEOUT gives "write Timeout". The text for NOCAN and
        /// INVALID omits the op name.
        /// </summary>
        internal static string Result2Text( string op, CanOpenHandler.SENDRESULT res )
        {
            if( op == null ) { op = string.Empty; }
            string ret = "?";
            string opName = op.Trim();
            string opUpper = opName.ToUpper();
            int l = opUpper.Length;
            const string sectionFormat = "{0} ";
            string section;
            if( l == 0 )
            {
                section = string.Empty;
            }
            else
            {
                section = string.Format( sectionFormat, opName );
            }
            // Matching uses the upper-cased name, so "read", "Read" and "READ" all take the READ
            // branch; every other name, including an empty one, takes the default branch.
            switch( opUpper )
            {
                case "READ":
                    {
                        if( res == CanOpenHandler.SENDRESULT.RESULT_OK )
                        {
                            ret = string.Format( "{0}Ok", section );
                        }
                        else if( res == CanOpenHandler.SENDRESULT.RESULT_TIMEOUT )
                        {
                            ret = string.Format( "{0}Timeout", section );
                        }
                        else if( res == CanOpenHandler.SENDRESULT.RESULT_ABORT )
                        {
                            ret = string.Format( "{0}Abort", section );
                        }
                        else
                        {
                            // Under READ, every result other than OK, TIMEOUT and ABORT reads as
                            // "CAN not initialized", RESULT_INVALID included.
                            ret = "CAN not initialized";
                        }
                    }
                    break;
                default:
                    {
                        // Each check compares the single value of res, so at most one assignment
                        // runs; a result matched by none of them leaves "?".
                        if( res == CanOpenHandler.SENDRESULT.RESULT_TIMEOUT )
                        {
                            ret = string.Format( "{0}Timeout", section );
                        }
                        if( res == CanOpenHandler.SENDRESULT.RESULT_ABORT )
                        {
                            ret = string.Format( "{0}Abort", section );
                        }
                        if( res == CanOpenHandler.SENDRESULT.RESULT_OK )
                        {
                            ret = string.Format( "{0}Ok", section );
                        }
                        if( res == CanOpenHandler.SENDRESULT.RESULT_NOCAN )
                        {
                            ret = "CAN not initialized";
                        }
                        if( res == CanOpenHandler.SENDRESULT.RESULT_INVALID )
                        {
                            ret = "Invalid data";
                        }
                    }
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Reads an unsigned value from a text box and falls back to defaultIfFail. Text is parsed
        /// through ToUIntN, so decimal, bare hex such as "ff" and 0x-prefixed hex are all accepted.
        /// When parsing fails or the optional isOkValueUInt delegate rejects the value, resultValue
        /// becomes the default. In that case updateTextBox, if given, is called to put the default
        /// back into the box. tb must be non-null.
        /// </summary>
        public static void GetValueFromTextBox( TextBoxBase tb, uint defaultIfFail, UpdateTextBox updateTextBox, IsOkValueUInt isOkValueUInt, out uint resultValue )
        {
            string text = tb.Text;

            resultValue = defaultIfFail;

            // Empty text returns the default without calling updateTextBox, so the box stays
            // empty.
            if( string.IsNullOrEmpty( text ) )
            {
                resultValue = defaultIfFail;
                return;
            }

            NumberStatus ns = GetNumberStatus( tb );

            uint? result;

            result = ToUIntN( text );

            uint value = result.HasValue ? result.Value : 1;
            if( result.HasValue == false )
            {
                resultValue = defaultIfFail;
                // The default is written back in decimal even when the user typed hex.
                if( updateTextBox != null ) updateTextBox( tb, defaultIfFail.ToString() );
                return;
            }

            // Without a validator, every value that parses is accepted.
            if( isOkValueUInt != null )
            {
                bool isOk = isOkValueUInt( value );
                if( isOk == false )
                {
                    value = defaultIfFail;
                    if( updateTextBox != null ) updateTextBox( tb, defaultIfFail.ToString() );
                }
            }
            resultValue = value;
        }

        /// <summary>
        /// Widens any built-in integer type to ulong, then prints it as decimal or as uppercase hex
        /// with a 0x prefix. Both hex statuses produce the prefix; every other status prints
        /// decimal.
        /// </summary>
        public static string ToString( object number, NumberStatus ns )
        {
            ulong result;

            if( number is uint )
            {
                result = (uint)number;
            }
            else if( number is int )
            {
                // Signed values are sign-extended, so -1 as an int becomes 18446744073709551615,
                // or 0xFFFFFFFFFFFFFFFF in hex.
                result = (ulong)(int)number;
            }
            else if( number is long )
            {
                result = (ulong)(long)number;
            }
            else if( number is ulong )
            {
                result = (ulong)number;
            }
            else if( number is ushort )
            {
                result = (ushort)number;
            }
            else if( number is short )
            {
                result = (ulong)(short)number;
            }
            else if( number is byte )
            {
                result = (byte)number;
            }
            else if( number is sbyte )
            {
                result = (ulong)(sbyte)number;
            }
            else
            {
                // Null and any other type, such as a string or a decimal, print as 0.
                result = 0;
            }

            switch( ns )
            {
                case NumberStatus.HexadecimalNoX:
                case NumberStatus.HexadecimalWithX:
                    // With HexDigitCount at 2, the number 10 gives "A", then "0A", then "0x0A";
                    // padding never truncates longer values.
                    string s = result.ToString( "X" );
                    if( HexDigitCount.HasValue )
                    {
                        s = s.PadLeft( HexDigitCount.Value, '0' );
                    }
                    s = string.Format( "0x{0}", s );
                    return s;
                default:
                    return result.ToString();
            }
        }

        public static NumberStatus GetNumberStatus( TextBoxBase tb )
        {
            // A null box is treated as null text, which gives NoNumber.
            return GetNumberStatus( tb == null ? null : tb.Text );
        }

        /// <summary>
        /// Reports the notation of s as NumberParse sees it, with decimal allowed; any text that
        /// fails to parse yields NoNumber.
        /// </summary>
        public static NumberStatus GetNumberStatus( string s )
        {
            uint value;
            NumberStatus ns;
            bool ok = NumberParse( s, out ns, out value );
            if( !ok )
            {
                if( ns != NumberStatus.NoNumber )
                {
                    ns = NumberStatus.NoNumber;
                }
            }
            return ns;
        }

        /// <summary>
        /// ToUIntNImpl selects the parser. 0 uses ToUIntNDirect; 1, or any other value, uses the
        /// NumberParse-based ToUInt.
        /// </summary>
        public static uint? ToUIntN( string s )
        {
            // The status from ToUInt is discarded; callers get only the value.
            NumberStatus ns = NumberStatus.NoNumber;
            switch( ToUIntNImpl )
            {
                case 0: return ToUIntNDirect( s );
                case 1: return ToUInt( s, out ns );
            }
            return ToUInt( s, out ns );
        }

        /// <summary>
        /// Returns null when NumberParse fails; numberStatus is then NoNumber.
        /// </summary>
        public static uint? ToUInt( string s, out NumberStatus numberStatus )
        {
            numberStatus = NumberStatus.NoNumber;

            if( s == null )
            {
                s = string.Empty;
            }

            uint value;
            bool ok = NumberParse( s, out numberStatus, out value );
            if( ok == false )
            {
                return null;
            }
            return value;
        }





        /// <summary>
        /// Parses like NumberParse with decimal allowed, without reporting the notation. With no x,
        /// text containing a-f is hex, so "12a" gives 298, and other text is decimal, so "12" gives
        /// 12. With an x in either case, the digits after it are hex: "0x1A" gives 26, and anything
        /// before the x is ignored.
        /// </summary>
        public static uint? ToUIntNDirect( string s )
        {
            if( s == null )
            {
                s = string.Empty;
            }
            int l = s.Length - 1;
            // Case-insensitive, so "0X1A" is accepted here, unlike in GetAsHexStr.
            int xIndex = s.IndexOf( "x", 0, StringComparison.InvariantCultureIgnoreCase );
            if( xIndex == -1 )
            {
                if( HasHexLetter( s ) )
                {
                    uint v;
                    if( false == uint.TryParse( s, NumberStyles.HexNumber, null, out v ) )
                    {
                        return null;
                    }
                    return v;
                }
            }
            if( xIndex != -1 )
            {
                // An x as the last character, as in "0x" or "x", leaves no digits and fails.
                if( xIndex == l )
                {
                    return null;
                }
                // For "0x1A", l is 3 and xIndex is 1, so digitsStart is 2, digitsLength is 2, and
                // "1A" remains.
                int digitsStart = xIndex + 1;
                int digitsLength = (1 + l) - digitsStart;
                s = s.Substring( digitsStart, digitsLength );
                uint v;
                if( false == uint.TryParse( s, NumberStyles.HexNumber, null, out v ) )
                {
                    return null;
                }
            }
            else
            {
                uint v;
                if( false == uint.TryParse( s, out v ) )
                {
                    return null;
                }
                return v;
            }
            {
                uint v;
                if( false == uint.TryParse( s, NumberStyles.HexNumber, null, out v ) )
                {
                    return null;
                }
                return v;
            }
        }


        /// <summary>
        /// Hex-only variant: text with neither an x nor a letter a-f, such as "12", fails, while
        /// "ff" and "0x12" give 255 and 18.
        /// </summary>
        public static bool HexParse( string s, out uint value )
        {
            bool parseDecimal = false;
            {
                NumberStatus numberstatus;
                return NumberParse( s, parseDecimal, out numberstatus, out value );
            }
        }

        public static bool NumberParse( string s, out NumberStatus numberStatus, out uint value )
        {
            bool parseDecimal = true;
            {
                return NumberParse( s, parseDecimal, out numberStatus, out value );
            }
        }

        /// <summary>
        /// Returns true on success and sets value and numberStatus to the notation found. A second
        /// x, as in "0x1x", makes the hex parse fail.
        /// </summary>
        public static bool NumberParse( string s, bool parseDecimal, out NumberStatus numberStatus, out uint value )
        {
            // Outputs are reset first, so every failing return leaves value at 0 and the status at
            // NoNumber.
            numberStatus = NumberStatus.NoNumber;
            value = 0;
            if( s == null )
            {
                s = string.Empty;
            }
            int l = s.Length - 1;
            int xIndex = s.IndexOf( "x", 0, StringComparison.InvariantCultureIgnoreCase );
            if( xIndex == -1 )
            {
                // A single hex letter anywhere makes the whole text hex: "10" is decimal 10, but
                // "10a" is 0x10A, which is 266.
                if( HasHexLetter( s ) )
                {
                    uint v;
                    if( false == uint.TryParse( s, NumberStyles.HexNumber, null, out v ) )
                    {
                        return false;
                    }
                    numberStatus = NumberStatus.HexadecimalNoX;
                    value = v;
                    return true;
                }
            }
            if( xIndex != -1 )
            {
                if( xIndex == l )
                {
                    return false;
                }
                int digitsStart = xIndex + 1;
                int digitsLength = (1 + l) - digitsStart;
                s = s.Substring( digitsStart, digitsLength );
                uint v;
                if( false == uint.TryParse( s, NumberStyles.HexNumber, null, out v ) )
                {
                    return false;
                }
                numberStatus = NumberStatus.HexadecimalWithX;
                value = v;
                return true;
            }
            else
            {
                // Reached when there is no x and no hex letter; with parseDecimal false,
                // digit-only text such as "12" is refused rather than read as hex.
                if( false == parseDecimal )
                {
                    return false;
                }
                else
                {
                    uint v;
                    if( false == uint.TryParse( s, out v ) )
                    {
                        return false;
                    }
                    numberStatus = NumberStatus.Decimal;
                    value = v;
                    return true;
                }
            }
        }

        /// <summary>
        /// True when any character is an ASCII letter a-f in either case, wherever it appears; null
        /// or empty gives false.
        /// </summary>
        public static bool HasHexLetter( string s )
        {
            if( string.IsNullOrEmpty( s ) )
            {
                return false;
            }
            foreach( var ch in s )
            {
                if( IsHexLetter( ch ) )
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsHexLetter( char ch )
        {
            if( ch >= 'a' && ch <= 'f' )
            {
                return true;
            }
            if( ch >= 'A' && ch <= 'F' )
            {
                return true;
            }
            return false;
        }

        public static bool IsHexDigit( char ch )
        {
            // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
            if( char.IsDigit( ch ) )
            {
                return true;
            }
            else if( IsHexLetter( ch ) )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the text after the first lowercase x, or null when the text is null, blank or
        /// has no lowercase x. Anything before the x is dropped, so "0x1F" and "5x1F" both give
        /// "1F".
        /// </summary>
        private static string GetAsHexStr( string text )
        {
            string result = null;
            int srcLen = text == null ? 0 : text.Length;
            if( srcLen == 0 )
            {
                result = null;
            }
            else
            {
                text = text.Trim();
                srcLen = text == null ? 0 : text.Length;
                if( srcLen == 0 )
                {
                    result = null;
                }
                else
                {
                    string sep = "x";
                    // This search is case-sensitive, so an uppercase X is not found and the text
                    // goes to the callers' decimal path.
                    int xIndex = text.IndexOf( sep );
                    if( xIndex != -1 )
                    {
                        int digitsStart = xIndex + sep.Length;
                        int l = text.Length - 1;
                        int digitsLength = 1 + (l - digitsStart);
                        // An x at the end gives an empty string, which the Parse2* callers fail to
                        // parse and turn into 0.
                        result = digitsLength <= 0
                            ? string.Empty
                            : text.Substring( digitsStart, digitsLength );
                    }
                }
            }
            return result;
        }
    }
}

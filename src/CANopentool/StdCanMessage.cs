using System;
using System.Linq;
using System.Text;

namespace CANopentool
{
    public class StdCanMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public StdCanMessage()
        {
            data = new byte[8]; // Standard CAN
        }

        // === Public Data elements that mimic VCI CanMessage ===

        public short id;
        public short length;
        public byte[] data;
        public bool rtr;

        public long CanId
        {
            get { return (long)id; }
            set
            {
                // ID must be 0 to 2047
                id = (short)(2047L & value);
            }
        }
        public int DataLen
        {
            get
            {
                int len = (int)length;
                int bufferLength = (data == null) ? 0 : data.Length;

                // A length of zero or less means "use the whole buffer", so a new message with
                // length 0 reports 8 bytes.
                if (len <= 0)
                {
                        return bufferLength;
                }
                else
                {
                    // The result never exceeds the buffer size, even if length was set directly to
                    // a larger value.
                    if (len < bufferLength)
                        return len;
                    else
                        return bufferLength;
                }
            }
            set
            {
                // Sanity check
                int len = value;
                if (len < 0)
                    len = 0;
                // Lengths above 8 are turned into 0 rather than clamped to 8.
                if (len > 8)
                    len = 0;

                length = (short)len;
                int bufferLength = (data == null) ? 0 : data.Length;

                // The buffer is resized to exactly len bytes. Existing bytes are kept up to the
                // new size, and added bytes are zeroed.
                if (bufferLength != len)
                {
                    if (bufferLength > len)
                        bufferLength = len;

                    // Make copy of the data, truncate if < the existing size.
                    byte[] temp = new byte[len];

                    int cnt = 0;
                    while (cnt < bufferLength)
                    {
                        temp[cnt] = data[cnt];
                        cnt++;
                    }
                    // Now blank out any new trailing space
                    cnt = bufferLength;
                    while (cnt < length)
                    {
                        temp[cnt] = 0;
                        cnt++;
                    }
                    data = temp; // Update the member variable to set size
                }
            }
        }

        public string DataAsStr
        {
            get
            {
                int cnt = DataLen;
                StringBuilder sb = new StringBuilder();

                int ix = 0;
                while (ix < cnt)
                {
                    byte to_byte = data[ix];
                    // Pad each byte to two uppercase hex digits, e.g. 0x0A becomes "0A".
                    string to_str = to_byte.ToString("X").PadLeft(2, '0');
                    sb.Append(to_str);
                    ix++;
                }

                return sb.ToString();
            }
        }

        public string IdAsStr
        {
            get
            {
 
                return id.ToString("X").PadLeft(3, '0');
            }
        }

        // Length-agnostic version
        public string AsStr
        {
            get
            {
                string id_str = IdAsStr;
                string data_str = DataAsStr;

                // For example, ID 0x123 with data 01 02 gives "0x123 0102".
                return string.Format("0x{0} {1}", id_str, data_str);
            }
        }
        /// <summary>
        /// Equality is by formatted text, so rtr is ignored. A string matches only if it has the
        /// same case and spacing, e.g. "0x123 0a" does not match "0x123 0A".
        /// </summary>
        public override bool Equals(object obj)
        {
            // Null object is NOT equal.
            if (obj == null)
                return false;

            // Catch attempts to compare to String
            string str = obj as string;
            if (str != null)
            {
                // Compare to "AsStr"
                return AsStr == str;
            }

            // Catch attempts to compare to StdCanMessage
            StdCanMessage otherMessage = obj as StdCanMessage;
            if (otherMessage != null)
            {
                // Compare to "AsStr"
                return AsStr == otherMessage.AsStr;
            }

            // Shouldn't reach here, but if we do, use default method.
            return base.Equals(obj);
        }

        public override string ToString()
        {
            // Return as String using overloaded property (fast and easy)
            return this.AsStr;
        }

        public override int GetHashCode()
        {
            return AsStr.GetHashCode();
        }

        public static bool operator !=(StdCanMessage a, StdCanMessage b)
        {
            return !(a == b);
        }

        public static bool operator ==(StdCanMessage a, StdCanMessage b)
        {
            if (((object)a) == null)
            {
                if (((object)b) == null)
                    return true; // Both null.

                return false; // *a* null but not *b*... not equal.
            }

            // *a* object is not null; rely on its Equals method to solve it.
            return a.Equals(b);
        }

        public static implicit operator String(StdCanMessage msg)
        {
            // Handle possible null conditions...
            if (((object)msg) == null)
                return string.Empty;

            return msg.AsStr;
        }

        public static implicit operator StdCanMessage(String msgAsStr)
        {
            return MessageParser.ToStdCanMessage(msgAsStr);
        }
    }
}

// Stand-in for the Lua console of the I/O module's WiFi chip in normal mode. A plain stand-in that
// recognises the commands the tool types to the chip, not an interpreter: the start banner
// ("powered by Lua") and the "> " prompt (">> " while a block or bracket is still open), the echo
// of what is typed, tmr.stop, file.remove/open/close/format, file.writeline and file.write and names
// set to them (w = file.writeline), string literals ("..", '..', [==[..]==]), the MAC query
// print(string.upper(wifi.ap.getmac())), the tool's upload function _up=function(n,l,ll) ... end
// (recognised by its text, with its file name), _up(n,l,ll), which takes the next bytes as packets
// of l bytes (the last of ll) appended to that file and answers each with its checksum between
// CRC markers, and name=nil. Anything else gets a Lua-style error: a call of an unknown function
// "stdin:1: attempt to call ..." with a stack traceback, other text "stdin:1: unexpected symbol".
// Files live in the chip's memory and outlast a restart; none is run at start.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CanStandIns
{
    /// <summary>
    /// A statement of the console as it runs: returns a run-time error, or null.
    /// </summary>
    internal delegate string LuaStatement();

    internal class LuaConsole
    {
        private const string Banner = "\r\nLua console of the WiFi chip, powered by Lua 5.1.4\r\n> ";
        private const string Traceback = "\nstack traceback:\n\tstdin:1: in main chunk\n\t[C]: ?\n";

        private static Regex CallForm = new Regex(@"^([A-Za-z_][\w.]*)\s*\((.*)\)$", RegexOptions.Singleline);
        private static Regex AliasForm = new Regex(@"^([A-Za-z_]\w*)\s*=\s*file\.(writeline|write)$");
        private static Regex NilForm = new Regex(@"^([A-Za-z_]\w*)\s*=\s*nil$");
        private static Regex UpArguments = new Regex(@"^\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*$");
        private static Regex LongString = new Regex(@"\G\[(=*)\[");
        private static Regex Word = new Regex(@"\G\w+");
        private static Regex OpenArguments = new Regex(@"^\s*(""[^""]*""|'[^']*')\s*,\s*(""[^""]*""|'[^']*')\s*$");

        /// <summary>
        /// The tool's upload function, with its white space made single spaces; the file name
        /// (NAME here) is the one part that varies.
        /// </summary>
        private static Regex UpDefinition = new Regex("^" + Regex.Escape(
            "_up=function(n,l,ll) local cs = 0 local i = 0 print(\">\"..\" \") uart.on(\"data\", l, function(b) " +
            "i = i + 1 file.open(\"NAME\",'a+') file.write(b) file.close() cs=0 for j=1, l do cs = cs + (b:byte(j)*20)%19 end " +
            "uart.write(0,\"~~~CRC-\"..\"START~~~\"..cs..\"~~~CRC-\"..\"END~~~\") if i == n then uart.on(\"data\") end " +
            "if i == n-1 and ll>0 then _up(1,ll,ll) end end,0) end").Replace("NAME", "([^\"]+)") + "$");

        private WifiChip m_chip;
        private StringBuilder m_line = new StringBuilder();
        private StringBuilder m_chunk = new StringBuilder();
        private Dictionary<string, bool> m_writers = new Dictionary<string, bool>();
        private List<byte> m_packet = new List<byte>();
        private bool m_lastWasCr;
        private string m_openFile;
        private string m_upFile;
        private int m_packetSize;
        private int m_packets;
        private int m_lastSize;
        private int m_received;

        public LuaConsole(WifiChip chip)
        {
            this.m_chip = chip;
            this.Write(Banner);
        }

        /// <summary>
        /// Bytes from the serial line: a packet of an upload while _up has armed one, else typed.
        /// </summary>
        public void Input(byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                if (this.m_packetSize > 0)
                {
                    this.m_packet.Add(b);
                    if (this.m_packet.Count == this.m_packetSize)
                    {
                        this.Packet();
                    }
                    continue;
                }
                this.ConsoleByte(b);
            }
        }

        private void Write(string text)
        {
            byte[] bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                bytes[i] = (byte)text[i];
            }
            this.m_chip.Output(bytes);
        }

        /// <summary>
        /// Echoes the byte; CR, LF or CR LF ends a line.
        /// </summary>
        private void ConsoleByte(byte b)
        {
            this.Write(((char)b).ToString());
            if (b == '\n' && this.m_lastWasCr)
            {
                this.m_lastWasCr = false;
                return;
            }
            this.m_lastWasCr = b == '\r';
            if (b == '\r' || b == '\n')
            {
                this.m_chunk.Append(this.m_line.ToString()).Append('\n');
                this.m_line.Clear();
                this.RunChunk();
            }
            else
            {
                this.m_line.Append((char)b);
            }
        }

        /// <summary>
        /// As Lua's console: an incomplete chunk waits for the next line; a chunk with a statement
        /// of no known form runs nothing; else the statements run in turn until one fails.
        /// </summary>
        private void RunChunk()
        {
            List<string> statements = Split(this.m_chunk.ToString());
            if (statements == null)
            {
                this.Write(">> ");
                return;
            }
            this.m_chunk.Clear();
            List<LuaStatement> compiled = new List<LuaStatement>();
            foreach (string statement in statements)
            {
                LuaStatement run = this.Compile(statement);
                if (run == null)
                {
                    this.Write("stdin:1: unexpected symbol near '" + Regex.Match(statement, @"^\w+|^\S").Value + "'\n> ");
                    return;
                }
                compiled.Add(run);
            }
            foreach (LuaStatement run in compiled)
            {
                string error = run();
                if (error != null)
                {
                    this.Write("stdin:1: " + error + Traceback);
                    break;
                }
            }
            this.Write("> ");
        }

        /// <summary>
        /// The statements of a chunk, split at ';' and after a block's closing 'end', outside
        /// strings and brackets; null while a block, bracket or long string is still open.
        /// </summary>
        private static List<string> Split(string chunk)
        {
            List<string> statements = new List<string>();
            int blocks = 0;
            int brackets = 0;
            int start = 0;
            for (int i = 0; i < chunk.Length; i++)
            {
                char c = chunk[i];
                Match longString = LongString.Match(chunk, i);
                if (longString.Success)
                {
                    int close = chunk.IndexOf("]" + longString.Groups[1].Value + "]", i + longString.Length, StringComparison.Ordinal);
                    if (close < 0)
                    {
                        return null;
                    }
                    i = close + longString.Length - 1;
                }
                else if (c == '"' || c == '\'')
                {
                    int close = chunk.IndexOf(c, i + 1);
                    i = close < 0 ? chunk.Length : close;
                }
                else if (c == '(' || c == '{' || c == '[')
                {
                    brackets++;
                }
                else if (c == ')' || c == '}' || c == ']')
                {
                    brackets--;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    string word = Word.Match(chunk, i).Value;
                    i += word.Length - 1;
                    if (word == "function" || word == "if" || word == "do" || word == "repeat")
                    {
                        blocks++;
                    }
                    else if ((word == "end" || word == "until") && --blocks == 0 && brackets == 0)
                    {
                        statements.Add(chunk.Substring(start, i + 1 - start));
                        start = i + 1;
                    }
                }
                else if (c == ';' && blocks == 0 && brackets == 0)
                {
                    statements.Add(chunk.Substring(start, i - start));
                    start = i + 1;
                }
            }
            if (blocks > 0 || brackets > 0)
            {
                return null;
            }
            statements.Add(chunk.Substring(start));
            return statements.ConvertAll(s => s.Trim()).FindAll(s => s.Length > 0);
        }

        /// <summary>
        /// What a statement does when it runs (returning a run-time error or null); null if the
        /// statement has none of the forms the console knows.
        /// </summary>
        private LuaStatement Compile(string statement)
        {
            Match match = UpDefinition.Match(Regex.Replace(statement, @"\s+", " "));
            if (match.Success)
            {
                string name = match.Groups[1].Value;
                return () => this.Defined(name);
            }
            match = AliasForm.Match(statement);
            if (match.Success)
            {
                string alias = match.Groups[1].Value;
                bool line = match.Groups[2].Value == "writeline";
                return () => this.Set(alias, line);
            }
            match = NilForm.Match(statement);
            if (match.Success)
            {
                string cleared = match.Groups[1].Value;
                return () => this.Clear(cleared);
            }
            match = CallForm.Match(statement);
            if (!match.Success)
            {
                return null;
            }
            string function = match.Groups[1].Value;
            string arguments = match.Groups[2].Value.Trim();
            string text = Literal(arguments);
            Match open = OpenArguments.Match(arguments);
            Match up = UpArguments.Match(arguments);
            string mac = Regex.Replace(arguments, @"\s+", string.Empty);
            switch (function)
            {
                case "tmr.stop":
                    return Regex.IsMatch(arguments, @"^\d+$") ? () => (string)null : (LuaStatement)null;
                case "file.close":
                    return arguments.Length == 0 ? () => this.Close() : (LuaStatement)null;
                case "file.format":
                    return arguments.Length == 0 ? () => this.Format() : (LuaStatement)null;
                case "file.remove":
                    return text != null ? () => this.Remove(text) : (LuaStatement)null;
                case "file.open":
                    return open.Success ? () => this.Open(Literal(open.Groups[1].Value), Literal(open.Groups[2].Value)) : (LuaStatement)null;
                case "print":
                    if (mac == "string.upper(wifi.ap.getmac())" || mac == "wifi.ap.getmac()")
                    {
                        return () => this.Print(mac.StartsWith("string.upper") ? this.m_chip.AccessPointMac.ToUpperInvariant() : this.m_chip.AccessPointMac);
                    }
                    return text != null ? () => this.Print(text) : (LuaStatement)null;
                case "_up":
                    if (!up.Success)
                    {
                        return null;
                    }
                    return () => this.Up(int.Parse(up.Groups[1].Value), int.Parse(up.Groups[2].Value), int.Parse(up.Groups[3].Value));
                case "file.writeline":
                case "file.write":
                    return text != null ? () => this.WriteFile(text + (function == "file.writeline" ? "\n" : string.Empty)) : (LuaStatement)null;
            }
            return () =>
            {
                bool line;
                if (this.m_writers.TryGetValue(function, out line))
                {
                    return text != null ? this.WriteFile(text + (line ? "\n" : string.Empty)) : "bad argument #1 to '" + function + "' (string expected)";
                }
                int dot = function.LastIndexOf('.');
                return dot < 0
                    ? "attempt to call global '" + function + "' (a nil value)"
                    : "attempt to call field '" + function.Substring(dot + 1) + "' (a nil value)";
            };
        }

        /// <summary>
        /// The text of a string literal ("..", '..' or [==[..]==], no escapes); null for any
        /// other expression.
        /// </summary>
        private static string Literal(string expression)
        {
            Match match = Regex.Match(expression, @"^(?:""([^""\\]*)""|'([^'\\]*)'|\[(=*)\[(.*)\]\3\])$", RegexOptions.Singleline);
            if (!match.Success)
            {
                return null;
            }
            if (match.Groups[4].Success)
            {
                string text = match.Groups[4].Value;
                return text.Contains("]" + match.Groups[3].Value + "]") ? null : text;
            }
            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        private string Defined(string name)
        {
            this.m_upFile = name;
            return null;
        }

        private string Set(string name, bool line)
        {
            this.Clear(name);
            this.m_writers[name] = line;
            return null;
        }

        private string Clear(string name)
        {
            this.m_writers.Remove(name);
            if (name == "_up")
            {
                this.m_upFile = null;
            }
            return null;
        }

        private string Print(string text)
        {
            this.Write(text + "\n");
            return null;
        }

        private string Format()
        {
            this.m_chip.Files.Clear();
            this.m_openFile = null;
            return this.Print("format done.");
        }

        private string Remove(string name)
        {
            this.m_chip.Files.Remove(name);
            if (name == this.m_openFile)
            {
                this.m_openFile = null;
            }
            return null;
        }

        /// <summary>
        /// "r" opens a file that exists; "w"/"w+" starts it empty; "a"/"a+" makes it if missing.
        /// </summary>
        private string Open(string name, string mode)
        {
            bool exists = this.m_chip.Files.ContainsKey(name);
            if (mode.StartsWith("r") && !exists)
            {
                return null;
            }
            if (mode.StartsWith("w") || !exists)
            {
                this.m_chip.Files[name] = new List<byte>();
            }
            this.m_openFile = name;
            return null;
        }

        private string Close()
        {
            this.m_openFile = null;
            return null;
        }

        /// <summary>
        /// With no file open, writing does nothing, as on the chip.
        /// </summary>
        private string WriteFile(string text)
        {
            if (this.m_openFile != null)
            {
                foreach (char c in text)
                {
                    this.m_chip.Files[this.m_openFile].Add((byte)c);
                }
            }
            return null;
        }

        /// <summary>
        /// _up(n,l,ll): prints "> " and takes the next bytes as n packets of l bytes.
        /// </summary>
        private string Up(int packets, int size, int lastSize)
        {
            if (this.m_upFile == null)
            {
                return "attempt to call global '_up' (a nil value)";
            }
            this.Print("> ");
            this.m_packets = packets;
            this.m_packetSize = size;
            this.m_lastSize = lastSize;
            this.m_received = 0;
            this.m_packet.Clear();
            return null;
        }

        /// <summary>
        /// One packet as the upload function handles it: appended to its file, its checksum (each
        /// byte adds (b*20)%19) sent between the CRC markers; after the n-th packet the bytes go to
        /// the console again, after the (n-1)-th with ll > 0 _up(1,ll,ll) takes the last one.
        /// </summary>
        private void Packet()
        {
            this.Open(this.m_upFile, "a+");
            int sum = 0;
            foreach (byte b in this.m_packet)
            {
                this.m_chip.Files[this.m_upFile].Add(b);
                sum += (b * 20) % 19;
            }
            this.m_packet.Clear();
            this.Close();
            this.Write("~~~CRC-START~~~" + sum + "~~~CRC-END~~~");
            this.m_received++;
            if (this.m_received == this.m_packets)
            {
                this.m_packetSize = 0;
            }
            if (this.m_received == this.m_packets - 1 && this.m_lastSize > 0)
            {
                this.Up(1, this.m_lastSize, this.m_lastSize);
            }
        }
    }
}

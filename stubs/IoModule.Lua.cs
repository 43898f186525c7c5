// Stand-in for the Lua console of the I/O module's WiFi chip in normal mode: the start banner
// ("powered by Lua") and the "> " prompt (">> " while a chunk is incomplete), the echo of what is
// typed, and a small Lua 5.1 interpreter that runs each complete chunk: values, locals, closures,
// if/while/repeat/for, arithmetic, comparison, concatenation, tables, errors with "stdin:N:" and a
// stack traceback, a watchdog that restarts the chip on a runaway loop, and the library calls the
// tool types (print, tostring, tonumber, type, string.upper/lower/len/sub/byte/char/rep, tmr.stop,
// file.open/write/writeline/close/remove/format, wifi.ap.getmac, uart.on/write). Files live in
// the chip's memory and outlast a restart; none is run at start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CanStandIns
{
    internal sealed class LuaConsole
    {
        private const string Banner = "\r\nLua console of the WiFi chip, powered by Lua 5.1.4\r\n> ";
        private const int StepLimit = 2000000;
        internal const int DepthLimit = 150;

        internal readonly LuaTable Globals = new LuaTable();
        internal readonly LuaTable StringLibrary = new LuaTable();
        private readonly WifiChip m_chip;
        private readonly StringBuilder m_line = new StringBuilder();
        private readonly StringBuilder m_chunk = new StringBuilder();
        private readonly StringBuilder m_data = new StringBuilder();
        private bool m_lastWasCr;
        private bool m_stopped;
        private object m_dataHandler;
        private int m_dataLength;
        private int m_dataEnd = -1;
        private bool m_dataToConsole;
        private string m_openFile;
        private int m_steps;
        internal int Depth;

        public LuaConsole(WifiChip chip)
        {
            this.m_chip = chip;
            this.OpenLibraries();
            this.Write(Banner);
        }

        public void Input(byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                if (this.m_stopped)
                {
                    return;
                }
                if (this.m_dataHandler != null)
                {
                    this.DataByte(b);
                    if (!this.m_dataToConsole)
                    {
                        continue;
                    }
                }
                this.ConsoleByte(b);
            }
        }

        internal void Write(string text)
        {
            byte[] bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                bytes[i] = (byte)text[i];
            }
            this.m_chip.Output(bytes);
        }

        internal void Step()
        {
            if (++this.m_steps > StepLimit)
            {
                throw new LuaWatchdog();
            }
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
                this.RunLine();
            }
            else
            {
                this.m_line.Append((char)b);
            }
        }

        private void RunLine()
        {
            this.m_chunk.Append(this.m_line.ToString()).Append('\n');
            this.m_line.Clear();
            LuaBlock chunk;
            try
            {
                chunk = new LuaParser(this.m_chunk.ToString()).ParseChunk();
            }
            catch (LuaIncomplete)
            {
                this.Write(">> ");
                return;
            }
            catch (LuaError e)
            {
                this.m_chunk.Clear();
                this.Write(e.Message + "\n> ");
                return;
            }
            this.m_chunk.Clear();
            Scope scope = new Scope(null, this);
            this.RunProtected(() => chunk.Exec(scope));
            if (!this.m_stopped)
            {
                this.Write("> ");
            }
        }

        private void RunProtected(Action action)
        {
            this.m_steps = 0;
            this.Depth = 0;
            try
            {
                action();
            }
            catch (LuaError e)
            {
                this.Write(e.Message + "\nstack traceback:\n\t[C]: ?\n");
            }
            catch (LuaReturn)
            {
            }
            catch (LuaBreak)
            {
            }
            catch (LuaWatchdog)
            {
                this.m_stopped = true;
                this.m_chip.Restart();
            }
        }

        /// <summary>
        /// uart.on("data", n, fn, 0): the handler gets every n bytes (or the bytes up to a given
        /// character) instead of the console.
        /// </summary>
        private void DataByte(byte b)
        {
            this.m_data.Append((char)b);
            bool complete = this.m_dataLength > 0 ? this.m_data.Length >= this.m_dataLength : (this.m_dataEnd < 0 || b == this.m_dataEnd);
            if (!complete)
            {
                return;
            }
            string received = this.m_data.ToString();
            this.m_data.Clear();
            object handler = this.m_dataHandler;
            this.RunProtected(() => Lua.Call(handler, new List<object> { received }, null));
        }

        private void OpenLibraries()
        {
            this.Function(this.Globals, "print", a =>
            {
                StringBuilder line = new StringBuilder();
                for (int i = 0; i < a.Count; i++)
                {
                    line.Append(i > 0 ? "\t" : string.Empty).Append(Lua.ToText(a[i]));
                }
                this.Write(line.Append('\n').ToString());
                return null;
            });
            this.Function(this.Globals, "tostring", a => Lua.Values(Lua.ToText(Lua.Arg(a, 0))));
            this.Function(this.Globals, "tonumber", a => Lua.Values(Lua.ToNumber(Lua.Arg(a, 0))));
            this.Function(this.Globals, "type", a => Lua.Values(Lua.TypeName(Lua.Arg(a, 0))));

            this.Globals.Set("string", this.StringLibrary);
            this.Function(this.StringLibrary, "upper", a => Lua.Values(Ascii(Lua.CheckString(a, 0, "upper"), true)));
            this.Function(this.StringLibrary, "lower", a => Lua.Values(Ascii(Lua.CheckString(a, 0, "lower"), false)));
            this.Function(this.StringLibrary, "len", a => Lua.Values((double)Lua.CheckString(a, 0, "len").Length));
            this.Function(this.StringLibrary, "rep", a =>
            {
                StringBuilder repeated = new StringBuilder();
                string s = Lua.CheckString(a, 0, "rep");
                for (int i = 0; i < Lua.CheckNumber(a, 1, "rep"); i++)
                {
                    repeated.Append(s);
                }
                return Lua.Values(repeated.ToString());
            });
            this.Function(this.StringLibrary, "sub", a =>
            {
                string s = Lua.CheckString(a, 0, "sub");
                int first = StringPosition(Lua.OptNumber(a, 1, 1), s.Length);
                int last = StringPosition(Lua.OptNumber(a, 2, -1), s.Length);
                first = Math.Max(first, 1);
                last = Math.Min(last, s.Length);
                return Lua.Values(first > last ? string.Empty : s.Substring(first - 1, last - first + 1));
            });
            this.Function(this.StringLibrary, "byte", a =>
            {
                string s = Lua.CheckString(a, 0, "byte");
                int first = StringPosition(Lua.OptNumber(a, 1, 1), s.Length);
                int last = StringPosition(Lua.OptNumber(a, 2, first), s.Length);
                List<object> codes = new List<object>();
                for (int i = Math.Max(first, 1); i <= Math.Min(last, s.Length); i++)
                {
                    codes.Add((double)s[i - 1]);
                }
                return codes;
            });
            this.Function(this.StringLibrary, "char", a =>
            {
                StringBuilder s = new StringBuilder();
                for (int i = 0; i < a.Count; i++)
                {
                    s.Append((char)(byte)Lua.CheckNumber(a, i, "char"));
                }
                return Lua.Values(s.ToString());
            });

            LuaTable tmr = new LuaTable();
            this.Globals.Set("tmr", tmr);
            this.Function(tmr, "stop", a => null);

            LuaTable file = new LuaTable();
            this.Globals.Set("file", file);
            this.Function(file, "open", a =>
            {
                string name = Lua.CheckString(a, 0, "open");
                string mode = Lua.Arg(a, 1) as string ?? "r";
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
                return Lua.Values(true);
            });
            this.Function(file, "write", a => this.WriteFile(Lua.CheckString(a, 0, "write")));
            this.Function(file, "writeline", a => this.WriteFile(Lua.CheckString(a, 0, "writeline") + "\n"));
            this.Function(file, "close", a =>
            {
                this.m_openFile = null;
                return null;
            });
            this.Function(file, "remove", a =>
            {
                string name = Lua.CheckString(a, 0, "remove");
                this.m_chip.Files.Remove(name);
                if (name == this.m_openFile)
                {
                    this.m_openFile = null;
                }
                return null;
            });
            this.Function(file, "format", a =>
            {
                this.m_chip.Files.Clear();
                this.m_openFile = null;
                this.Write("format done.\n");
                return null;
            });

            LuaTable wifi = new LuaTable();
            LuaTable accessPoint = new LuaTable();
            this.Globals.Set("wifi", wifi);
            wifi.Set("ap", accessPoint);
            this.Function(accessPoint, "getmac", a => Lua.Values(this.m_chip.AccessPointMac));

            LuaTable uart = new LuaTable();
            this.Globals.Set("uart", uart);
            this.Function(uart, "on", a =>
            {
                if (Lua.CheckString(a, 0, "on") != "data")
                {
                    throw new LuaError("bad argument #1 to 'on' (method not supported)");
                }
                this.m_data.Clear();
                this.m_dataHandler = Lua.Arg(a, 2);
                if (this.m_dataHandler == null)
                {
                    return null;
                }
                string endChar = Lua.Arg(a, 1) as string;
                this.m_dataEnd = endChar != null && endChar.Length > 0 ? endChar[0] : -1;
                this.m_dataLength = endChar != null ? 0 : (int)Lua.CheckNumber(a, 1, "on");
                this.m_dataToConsole = Lua.OptNumber(a, 3, 1) != 0;
                return null;
            });
            this.Function(uart, "write", a =>
            {
                for (int i = 1; i < a.Count; i++)
                {
                    this.Write(Lua.CheckString(a, i, "write"));
                }
                return null;
            });
        }

        private List<object> WriteFile(string text)
        {
            if (this.m_openFile == null)
            {
                return null;
            }
            List<byte> content = this.m_chip.Files[this.m_openFile];
            foreach (char c in text)
            {
                content.Add((byte)c);
            }
            return Lua.Values(true);
        }

        private void Function(LuaTable table, string name, Func<List<object>, List<object>> body)
        {
            table.Set(name, new LuaBuiltin(name, body));
        }

        private static string Ascii(string s, bool upper)
        {
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (upper && chars[i] >= 'a' && chars[i] <= 'z')
                {
                    chars[i] = (char)(chars[i] - 32);
                }
                else if (!upper && chars[i] >= 'A' && chars[i] <= 'Z')
                {
                    chars[i] = (char)(chars[i] + 32);
                }
            }
            return new string(chars);
        }

        private static int StringPosition(double position, int length)
        {
            int p = (int)position;
            return p < 0 ? length + p + 1 : p;
        }
    }

    internal sealed class LuaError : Exception
    {
        public LuaError(string message, bool located = false)
            : base(message)
        {
            this.Located = located;
        }

        public bool Located { get; private set; }
    }

    /// <summary>
    /// The chunk ends before it is complete: the console waits for more lines.
    /// </summary>
    internal sealed class LuaIncomplete : Exception
    {
    }

    internal sealed class LuaWatchdog : Exception
    {
    }

    internal sealed class LuaBreak : Exception
    {
    }

    internal sealed class LuaReturn : Exception
    {
        public LuaReturn(List<object> values)
        {
            this.Values = values;
        }

        public List<object> Values { get; private set; }
    }

    internal sealed class LuaTable
    {
        private readonly Dictionary<object, object> m_items = new Dictionary<object, object>();

        public object Get(object key)
        {
            object value;
            return key != null && this.m_items.TryGetValue(key, out value) ? value : null;
        }

        public void Set(object key, object value)
        {
            if (key == null)
            {
                throw new LuaError("table index is nil");
            }
            if (value == null)
            {
                this.m_items.Remove(key);
            }
            else
            {
                this.m_items[key] = value;
            }
        }

        public int Border()
        {
            int n = 0;
            while (this.Get((double)(n + 1)) != null)
            {
                n++;
            }
            return n;
        }
    }

    internal sealed class LuaBuiltin
    {
        public LuaBuiltin(string name, Func<List<object>, List<object>> body)
        {
            this.Name = name;
            this.Body = body;
        }

        public string Name { get; private set; }
        public Func<List<object>, List<object>> Body { get; private set; }
    }

    internal sealed class LuaFunction
    {
        public string[] Parameters;
        public LuaBlock Body;
        public Scope Closure;
    }

    /// <summary>
    /// The locals of one block; a name found in none is a global.
    /// </summary>
    internal sealed class Scope
    {
        private readonly Dictionary<string, object[]> m_cells = new Dictionary<string, object[]>();

        public Scope(Scope parent, LuaConsole console)
        {
            this.Parent = parent;
            this.Console = console;
        }

        public Scope Parent { get; private set; }
        public LuaConsole Console { get; private set; }

        public Scope Child()
        {
            return new Scope(this, this.Console);
        }

        public void Declare(string name, object value)
        {
            this.m_cells[name] = new object[] { value };
        }

        public object[] Find(string name)
        {
            for (Scope scope = this; scope != null; scope = scope.Parent)
            {
                object[] cell;
                if (scope.m_cells.TryGetValue(name, out cell))
                {
                    return cell;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Lua's rules for values: truth, conversion, arithmetic, comparison, indexing and calls.
    /// </summary>
    internal static class Lua
    {
        public static List<object> Values(params object[] values)
        {
            return new List<object>(values);
        }

        public static object Arg(List<object> args, int i)
        {
            return i < args.Count ? args[i] : null;
        }

        public static string CheckString(List<object> args, int i, string function)
        {
            object value = Arg(args, i);
            if (value is double)
            {
                return ToText(value);
            }
            string s = value as string;
            if (s == null)
            {
                throw new LuaError(string.Format("bad argument #{0} to '{1}' (string expected, got {2})", i + 1, function, TypeName(value)));
            }
            return s;
        }

        public static double CheckNumber(List<object> args, int i, string function)
        {
            object number = ToNumber(Arg(args, i));
            if (number == null)
            {
                throw new LuaError(string.Format("bad argument #{0} to '{1}' (number expected, got {2})", i + 1, function, TypeName(Arg(args, i))));
            }
            return (double)number;
        }

        public static double OptNumber(List<object> args, int i, double otherwise)
        {
            object number = ToNumber(Arg(args, i));
            return number == null ? otherwise : (double)number;
        }

        public static bool IsTrue(object value)
        {
            return value != null && !(value is bool && !(bool)value);
        }

        public static string TypeName(object value)
        {
            if (value == null)
            {
                return "nil";
            }
            if (value is bool)
            {
                return "boolean";
            }
            if (value is double)
            {
                return "number";
            }
            if (value is string)
            {
                return "string";
            }
            if (value is LuaTable)
            {
                return "table";
            }
            return "function";
        }

        public static object ToNumber(object value)
        {
            if (value is double)
            {
                return value;
            }
            string s = value as string;
            if (s == null)
            {
                return null;
            }
            s = s.Trim();
            double number;
            if (s.StartsWith("0x") || s.StartsWith("0X"))
            {
                long hex;
                return long.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex) ? (object)(double)hex : null;
            }
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : null;
        }

        public static string ToText(object value)
        {
            if (value == null)
            {
                return "nil";
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            if (value is double)
            {
                double d = (double)value;
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
                {
                    return ((long)d).ToString(CultureInfo.InvariantCulture);
                }
                return d.ToString("G14", CultureInfo.InvariantCulture);
            }
            string s = value as string;
            if (s != null)
            {
                return s;
            }
            return string.Format("{0}: 0x{1:x8}", TypeName(value), value.GetHashCode());
        }

        public static bool RawEquals(object a, object b)
        {
            if (a is double && b is double)
            {
                return (double)a == (double)b;
            }
            if (a is string && b is string)
            {
                return string.Equals((string)a, (string)b, StringComparison.Ordinal);
            }
            if (a is bool && b is bool)
            {
                return (bool)a == (bool)b;
            }
            return ReferenceEquals(a, b);
        }

        public static object Index(Scope scope, object target, object key, string description)
        {
            LuaTable table = target as LuaTable;
            if (table != null)
            {
                return table.Get(key);
            }
            if (target is string)
            {
                return scope.Console.StringLibrary.Get(key);
            }
            throw new LuaError(Problem("index", description, target));
        }

        /// <summary>
        /// "attempt to call global 'f' (a nil value)", or without a name "attempt to call a nil value".
        /// </summary>
        public static string Problem(string action, string description, object value)
        {
            return description == null
                ? string.Format("attempt to {0} a {1} value", action, TypeName(value))
                : string.Format("attempt to {0} {1} (a {2} value)", action, description, TypeName(value));
        }

        public static List<object> Call(object function, List<object> args, string description)
        {
            LuaBuiltin builtin = function as LuaBuiltin;
            if (builtin != null)
            {
                return builtin.Body(args) ?? new List<object>();
            }
            LuaFunction lua = function as LuaFunction;
            if (lua == null)
            {
                throw new LuaError(Problem("call", description, function));
            }
            LuaConsole console = lua.Closure.Console;
            if (++console.Depth > LuaConsole.DepthLimit)
            {
                console.Depth = 0;
                throw new LuaError("stack overflow");
            }
            try
            {
                Scope scope = lua.Closure.Child();
                for (int i = 0; i < lua.Parameters.Length; i++)
                {
                    scope.Declare(lua.Parameters[i], Arg(args, i));
                }
                lua.Body.Exec(scope);
                return new List<object>();
            }
            catch (LuaReturn r)
            {
                return r.Values;
            }
            finally
            {
                console.Depth--;
            }
        }
    }
}

// Stand-in for the Lua language of the I/O module's WiFi chip console (see IoModule.Lua.cs): the
// lexer and parser of Lua 5.1 chunks (without varargs, goto or metatables) and the statements and
// expressions they build, each of which runs itself.
using System;
using System.Collections.Generic;
using System.Text;

namespace CanStandIns
{
    internal enum TokenKind
    {
        Name,
        Number,
        String,
        Keyword,
        Symbol,
        End,
    }

    internal sealed class Token
    {
        public TokenKind Kind;
        public string Text;
        public object Value;
        public int Line;
    }

    internal sealed class LuaLexer
    {
        private static readonly HashSet<string> Keywords = new HashSet<string>
        {
            "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "if", "in",
            "local", "nil", "not", "or", "repeat", "return", "then", "true", "until", "while",
        };

        private static readonly string[] Symbols =
        {
            "...", "==", "~=", "<=", ">=", "..", "+", "-", "*", "/", "%", "^", "#", "<", ">", "=",
            "(", ")", "{", "}", "[", "]", ";", ":", ",", ".",
        };

        private readonly string m_s;
        private int m_p;
        private int m_line = 1;

        public LuaLexer(string source)
        {
            this.m_s = source;
        }

        private char At(int offset)
        {
            int i = this.m_p + offset;
            return i < this.m_s.Length ? this.m_s[i] : '\0';
        }

        private static bool IsNameChar(char c, bool first)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || (!first && c >= '0' && c <= '9');
        }

        public List<Token> Tokens()
        {
            List<Token> tokens = new List<Token>();
            while (true)
            {
                this.SkipSpace();
                Token token = new Token();
                token.Line = this.m_line;
                tokens.Add(token);
                if (this.m_p >= this.m_s.Length)
                {
                    token.Kind = TokenKind.End;
                    token.Text = "<eof>";
                    return tokens;
                }
                char c = this.At(0);
                int start = this.m_p;
                if (IsNameChar(c, true))
                {
                    while (IsNameChar(this.At(0), false))
                    {
                        this.m_p++;
                    }
                    token.Text = this.m_s.Substring(start, this.m_p - start);
                    token.Kind = Keywords.Contains(token.Text) ? TokenKind.Keyword : TokenKind.Name;
                }
                else if ((c >= '0' && c <= '9') || (c == '.' && this.At(1) >= '0' && this.At(1) <= '9'))
                {
                    while (IsNameChar(this.At(0), false) || this.At(0) == '.' ||
                        ((this.At(0) == '+' || this.At(0) == '-') && (this.At(-1) == 'e' || this.At(-1) == 'E') && !this.m_s.Substring(start, 2).Equals("0x", StringComparison.OrdinalIgnoreCase)))
                    {
                        this.m_p++;
                    }
                    token.Text = this.m_s.Substring(start, this.m_p - start);
                    token.Kind = TokenKind.Number;
                    token.Value = Lua.ToNumber(token.Text);
                    if (token.Value == null)
                    {
                        throw new LuaError(string.Format("stdin:{0}: malformed number near '{1}'", this.m_line, token.Text), true);
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    token.Kind = TokenKind.String;
                    token.Value = this.ShortString(c);
                    token.Text = this.m_s.Substring(start, this.m_p - start);
                }
                else if (c == '[' && this.LongBracketLevel() >= 0)
                {
                    token.Kind = TokenKind.String;
                    token.Value = this.LongString();
                    token.Text = this.m_s.Substring(start, this.m_p - start);
                }
                else
                {
                    token.Kind = TokenKind.Symbol;
                    foreach (string symbol in Symbols)
                    {
                        if (string.CompareOrdinal(this.m_s, this.m_p, symbol, 0, symbol.Length) == 0)
                        {
                            token.Text = symbol;
                            break;
                        }
                    }
                    if (token.Text == null)
                    {
                        throw new LuaError(string.Format("stdin:{0}: unexpected symbol near '{1}'", this.m_line, c), true);
                    }
                    this.m_p += token.Text.Length;
                }
            }
        }

        private void SkipSpace()
        {
            while (this.m_p < this.m_s.Length)
            {
                char c = this.At(0);
                if (c == '\n')
                {
                    this.m_line++;
                    this.m_p++;
                }
                else if (char.IsWhiteSpace(c))
                {
                    this.m_p++;
                }
                else if (c == '-' && this.At(1) == '-')
                {
                    this.m_p += 2;
                    if (this.At(0) == '[' && this.LongBracketLevel() >= 0)
                    {
                        this.LongString();
                    }
                    else
                    {
                        while (this.m_p < this.m_s.Length && this.At(0) != '\n')
                        {
                            this.m_p++;
                        }
                    }
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The level of a long bracket [==[ at the position, or -1.
        /// </summary>
        private int LongBracketLevel()
        {
            int level = 0;
            while (this.At(1 + level) == '=')
            {
                level++;
            }
            return this.At(1 + level) == '[' ? level : -1;
        }

        private string LongString()
        {
            int level = this.LongBracketLevel();
            this.m_p += level + 2;
            if (this.At(0) == '\r')
            {
                this.m_p++;
            }
            if (this.At(0) == '\n')
            {
                this.m_line++;
                this.m_p++;
            }
            string close = "]" + new string('=', level) + "]";
            int end = this.m_s.IndexOf(close, this.m_p, StringComparison.Ordinal);
            if (end < 0)
            {
                throw new LuaIncomplete();
            }
            string text = this.m_s.Substring(this.m_p, end - this.m_p);
            foreach (char c in text)
            {
                this.m_line += c == '\n' ? 1 : 0;
            }
            this.m_p = end + close.Length;
            return text;
        }

        private string ShortString(char quote)
        {
            StringBuilder text = new StringBuilder();
            this.m_p++;
            while (true)
            {
                if (this.m_p >= this.m_s.Length)
                {
                    throw new LuaIncomplete();
                }
                char c = this.At(0);
                if (c == '\n')
                {
                    throw new LuaError(string.Format("stdin:{0}: unfinished string near '{1}{2}'", this.m_line, quote, text), true);
                }
                this.m_p++;
                if (c == quote)
                {
                    return text.ToString();
                }
                if (c != '\\')
                {
                    text.Append(c);
                    continue;
                }
                char e = this.At(0);
                this.m_p++;
                int escape = "abfnrtv".IndexOf(e);
                if (escape >= 0)
                {
                    text.Append("\a\b\f\n\r\t\v"[escape]);
                }
                else if (e >= '0' && e <= '9')
                {
                    int code = e - '0';
                    for (int i = 0; i < 2 && this.At(0) >= '0' && this.At(0) <= '9'; i++)
                    {
                        code = code * 10 + (this.At(0) - '0');
                        this.m_p++;
                    }
                    text.Append((char)(code & 0xFF));
                }
                else
                {
                    if (e == '\n')
                    {
                        this.m_line++;
                    }
                    text.Append(e);
                }
            }
        }
    }

    internal sealed class LuaParser
    {
        private readonly List<Token> m_tokens;
        private int m_pos;

        public LuaParser(string source)
        {
            this.m_tokens = new LuaLexer(source).Tokens();
        }

        private Token Peek
        {
            get
            {
                return this.m_tokens[this.m_pos];
            }
        }

        private bool Is(string text)
        {
            return (this.Peek.Kind == TokenKind.Keyword || this.Peek.Kind == TokenKind.Symbol) && this.Peek.Text == text;
        }

        private bool Accept(string text)
        {
            if (this.Is(text))
            {
                this.m_pos++;
                return true;
            }
            return false;
        }

        private void Expect(string text)
        {
            if (!this.Accept(text))
            {
                throw this.Error("'" + text + "' expected");
            }
        }

        private string ExpectName()
        {
            if (this.Peek.Kind != TokenKind.Name)
            {
                throw this.Error("<name> expected");
            }
            return this.m_tokens[this.m_pos++].Text;
        }

        /// <summary>
        /// At the end of the text the chunk is incomplete; anywhere else it is wrong.
        /// </summary>
        private Exception Error(string message)
        {
            if (this.Peek.Kind == TokenKind.End)
            {
                return new LuaIncomplete();
            }
            return new LuaError(string.Format("stdin:{0}: {1} near '{2}'", this.Peek.Line, message, this.Peek.Text), true);
        }

        public LuaBlock ParseChunk()
        {
            LuaBlock block = this.ParseBlock();
            if (this.Peek.Kind != TokenKind.End)
            {
                throw this.Error("'<eof>' expected");
            }
            return block;
        }

        private LuaBlock ParseBlock()
        {
            LuaBlock block = new LuaBlock();
            while (this.Peek.Kind != TokenKind.End && !this.Is("end") && !this.Is("else") && !this.Is("elseif") && !this.Is("until"))
            {
                int line = this.Peek.Line;
                if (this.Accept("return"))
                {
                    List<LuaExpr> values = this.Peek.Kind == TokenKind.End || this.Is("end") || this.Is("else") || this.Is("elseif") || this.Is("until") || this.Is(";")
                        ? new List<LuaExpr>()
                        : this.ParseExprList();
                    this.Accept(";");
                    block.Add(line, s => { throw new LuaReturn(LuaExpr.EvalList(values, s)); });
                    break;
                }
                Action<Scope> statement = this.ParseStatement();
                if (statement != null)
                {
                    block.Add(line, statement);
                }
            }
            return block;
        }

        private Action<Scope> ParseStatement()
        {
            if (this.Accept(";"))
            {
                return null;
            }
            if (this.Accept("break"))
            {
                return s => { throw new LuaBreak(); };
            }
            if (this.Accept("do"))
            {
                LuaBlock body = this.ParseBlock();
                this.Expect("end");
                return s => body.Exec(s.Child());
            }
            if (this.Accept("while"))
            {
                LuaExpr condition = this.ParseExpr(0);
                this.Expect("do");
                LuaBlock body = this.ParseBlock();
                this.Expect("end");
                return s =>
                {
                    while (Lua.IsTrue(condition.Eval(s)))
                    {
                        s.Console.Step();
                        if (!body.ExecLoop(s.Child()))
                        {
                            break;
                        }
                    }
                };
            }
            if (this.Accept("repeat"))
            {
                LuaBlock body = this.ParseBlock();
                this.Expect("until");
                LuaExpr condition = this.ParseExpr(0);
                return s =>
                {
                    while (true)
                    {
                        s.Console.Step();
                        Scope inner = s.Child();
                        if (!body.ExecLoop(inner) || Lua.IsTrue(condition.Eval(inner)))
                        {
                            break;
                        }
                    }
                };
            }
            if (this.Accept("if"))
            {
                return this.ParseIf();
            }
            if (this.Accept("for"))
            {
                return this.ParseFor();
            }
            if (this.Accept("function"))
            {
                LuaExpr target = new LuaName(this.ExpectName());
                bool method = false;
                while (this.Is(".") || this.Is(":"))
                {
                    method = this.Is(":");
                    this.m_pos++;
                    target = new LuaIndex(target, new LuaConstant(this.ExpectName()));
                    if (method)
                    {
                        break;
                    }
                }
                LuaExpr function = this.ParseFunctionBody(method);
                return s => target.Assign(s, function.Eval(s));
            }
            if (this.Accept("local"))
            {
                if (this.Accept("function"))
                {
                    string name = this.ExpectName();
                    LuaExpr function = this.ParseFunctionBody(false);
                    return s =>
                    {
                        s.Declare(name, null);
                        s.Find(name)[0] = function.Eval(s);
                    };
                }
                List<string> names = new List<string> { this.ExpectName() };
                while (this.Accept(","))
                {
                    names.Add(this.ExpectName());
                }
                List<LuaExpr> values = this.Accept("=") ? this.ParseExprList() : new List<LuaExpr>();
                return s =>
                {
                    List<object> results = LuaExpr.EvalList(values, s);
                    for (int i = 0; i < names.Count; i++)
                    {
                        s.Declare(names[i], Lua.Arg(results, i));
                    }
                };
            }
            return this.ParseExprStatement();
        }

        private Action<Scope> ParseIf()
        {
            List<LuaExpr> conditions = new List<LuaExpr>();
            List<LuaBlock> blocks = new List<LuaBlock>();
            do
            {
                conditions.Add(this.ParseExpr(0));
                this.Expect("then");
                blocks.Add(this.ParseBlock());
            }
            while (this.Accept("elseif"));
            LuaBlock otherwise = this.Accept("else") ? this.ParseBlock() : null;
            this.Expect("end");
            return s =>
            {
                for (int i = 0; i < conditions.Count; i++)
                {
                    if (Lua.IsTrue(conditions[i].Eval(s)))
                    {
                        blocks[i].Exec(s.Child());
                        return;
                    }
                }
                if (otherwise != null)
                {
                    otherwise.Exec(s.Child());
                }
            };
        }

        private Action<Scope> ParseFor()
        {
            string first = this.ExpectName();
            if (this.Accept("="))
            {
                LuaExpr start = this.ParseExpr(0);
                this.Expect(",");
                LuaExpr limit = this.ParseExpr(0);
                LuaExpr step = this.Accept(",") ? this.ParseExpr(0) : new LuaConstant(1.0);
                this.Expect("do");
                LuaBlock body = this.ParseBlock();
                this.Expect("end");
                return s =>
                {
                    double v = ForNumber(start.Eval(s), "initial");
                    double to = ForNumber(limit.Eval(s), "limit");
                    double by = ForNumber(step.Eval(s), "step");
                    for (; by > 0 ? v <= to : v >= to; v += by)
                    {
                        s.Console.Step();
                        Scope inner = s.Child();
                        inner.Declare(first, v);
                        if (!body.ExecLoop(inner))
                        {
                            break;
                        }
                    }
                };
            }
            List<string> names = new List<string> { first };
            while (this.Accept(","))
            {
                names.Add(this.ExpectName());
            }
            this.Expect("in");
            List<LuaExpr> values = this.ParseExprList();
            this.Expect("do");
            LuaBlock loop = this.ParseBlock();
            this.Expect("end");
            return s =>
            {
                List<object> state = LuaExpr.EvalList(values, s);
                object control = Lua.Arg(state, 2);
                while (true)
                {
                    s.Console.Step();
                    List<object> results = Lua.Call(Lua.Arg(state, 0), new List<object> { Lua.Arg(state, 1), control }, null);
                    control = Lua.Arg(results, 0);
                    if (control == null)
                    {
                        break;
                    }
                    Scope inner = s.Child();
                    for (int i = 0; i < names.Count; i++)
                    {
                        inner.Declare(names[i], Lua.Arg(results, i));
                    }
                    if (!loop.ExecLoop(inner))
                    {
                        break;
                    }
                }
            };
        }

        private static double ForNumber(object value, string what)
        {
            object number = Lua.ToNumber(value);
            if (number == null)
            {
                throw new LuaError("'for' " + what + " value must be a number");
            }
            return (double)number;
        }

        private Action<Scope> ParseExprStatement()
        {
            LuaExpr first = this.ParseSuffixed();
            if (this.Is("=") || this.Is(","))
            {
                List<LuaExpr> targets = new List<LuaExpr> { first };
                while (this.Accept(","))
                {
                    targets.Add(this.ParseSuffixed());
                }
                this.Expect("=");
                foreach (LuaExpr target in targets)
                {
                    if (!(target is LuaName) && !(target is LuaIndex))
                    {
                        throw this.Error("syntax error");
                    }
                }
                List<LuaExpr> values = this.ParseExprList();
                return s =>
                {
                    List<object> results = LuaExpr.EvalList(values, s);
                    for (int i = 0; i < targets.Count; i++)
                    {
                        targets[i].Assign(s, Lua.Arg(results, i));
                    }
                };
            }
            if (!(first is LuaCall))
            {
                throw this.Error("syntax error");
            }
            return s => first.EvalMulti(s);
        }

        private List<LuaExpr> ParseExprList()
        {
            List<LuaExpr> list = new List<LuaExpr> { this.ParseExpr(0) };
            while (this.Accept(","))
            {
                list.Add(this.ParseExpr(0));
            }
            return list;
        }

        private static int LeftPriority(string op)
        {
            switch (op)
            {
                case "or": return 1;
                case "and": return 2;
                case "<": case ">": case "<=": case ">=": case "~=": case "==": return 3;
                case "..": return 5;
                case "+": case "-": return 6;
                case "*": case "/": case "%": return 7;
                case "^": return 10;
                default: return 0;
            }
        }

        /// <summary>
        /// Precedence climbing with Lua 5.1's priorities: .. and ^ bind to the right, unary
        /// operators at 8.
        /// </summary>
        private LuaExpr ParseExpr(int limit)
        {
            LuaExpr left;
            if (this.Is("not") || this.Is("-") || this.Is("#"))
            {
                string op = this.m_tokens[this.m_pos++].Text;
                left = new LuaUnary(op, this.ParseExpr(8));
            }
            else
            {
                left = this.ParseSimple();
            }
            while (this.Peek.Kind == TokenKind.Symbol || this.Peek.Kind == TokenKind.Keyword)
            {
                string op = this.Peek.Text;
                int priority = LeftPriority(op);
                if (priority <= limit)
                {
                    break;
                }
                this.m_pos++;
                int right = op == ".." ? 4 : op == "^" ? 9 : priority;
                left = new LuaBinary(op, left, this.ParseExpr(right));
            }
            return left;
        }

        private LuaExpr ParseSimple()
        {
            Token token = this.Peek;
            switch (token.Kind)
            {
                case TokenKind.Number:
                case TokenKind.String:
                    this.m_pos++;
                    return new LuaConstant(token.Value);
                case TokenKind.Keyword:
                    if (this.Accept("nil"))
                    {
                        return new LuaConstant(null);
                    }
                    if (this.Accept("true"))
                    {
                        return new LuaConstant(true);
                    }
                    if (this.Accept("false"))
                    {
                        return new LuaConstant(false);
                    }
                    if (this.Accept("function"))
                    {
                        return this.ParseFunctionBody(false);
                    }
                    break;
                case TokenKind.Symbol:
                    if (this.Is("{"))
                    {
                        return this.ParseTable();
                    }
                    break;
            }
            return this.ParseSuffixed();
        }

        private LuaExpr ParseSuffixed()
        {
            LuaExpr e;
            if (this.Peek.Kind == TokenKind.Name)
            {
                e = new LuaName(this.ExpectName());
            }
            else if (this.Accept("("))
            {
                e = new LuaParen(this.ParseExpr(0));
                this.Expect(")");
            }
            else
            {
                throw this.Error("unexpected symbol");
            }
            while (true)
            {
                if (this.Accept("."))
                {
                    e = new LuaIndex(e, new LuaConstant(this.ExpectName()));
                }
                else if (this.Accept("["))
                {
                    e = new LuaIndex(e, this.ParseExpr(0));
                    this.Expect("]");
                }
                else if (this.Accept(":"))
                {
                    string method = this.ExpectName();
                    e = new LuaCall(e, method, this.ParseArguments());
                }
                else if (this.Is("(") || this.Is("{") || this.Peek.Kind == TokenKind.String)
                {
                    e = new LuaCall(e, null, this.ParseArguments());
                }
                else
                {
                    return e;
                }
            }
        }

        private List<LuaExpr> ParseArguments()
        {
            if (this.Peek.Kind == TokenKind.String)
            {
                return new List<LuaExpr> { new LuaConstant(this.m_tokens[this.m_pos++].Value) };
            }
            if (this.Is("{"))
            {
                return new List<LuaExpr> { this.ParseTable() };
            }
            this.Expect("(");
            List<LuaExpr> args = this.Is(")") ? new List<LuaExpr>() : this.ParseExprList();
            this.Expect(")");
            return args;
        }

        private LuaExpr ParseFunctionBody(bool method)
        {
            List<string> parameters = new List<string>();
            if (method)
            {
                parameters.Add("self");
            }
            this.Expect("(");
            if (!this.Is(")"))
            {
                do
                {
                    parameters.Add(this.ExpectName());
                }
                while (this.Accept(","));
            }
            this.Expect(")");
            LuaBlock body = this.ParseBlock();
            this.Expect("end");
            return new LuaFunctionExpr(parameters.ToArray(), body);
        }

        private LuaExpr ParseTable()
        {
            this.Expect("{");
            List<KeyValuePair<LuaExpr, LuaExpr>> fields = new List<KeyValuePair<LuaExpr, LuaExpr>>();
            double position = 1;
            while (!this.Accept("}"))
            {
                if (this.Accept("["))
                {
                    LuaExpr key = this.ParseExpr(0);
                    this.Expect("]");
                    this.Expect("=");
                    fields.Add(new KeyValuePair<LuaExpr, LuaExpr>(key, this.ParseExpr(0)));
                }
                else if (this.Peek.Kind == TokenKind.Name && this.m_tokens[this.m_pos + 1].Text == "=")
                {
                    LuaExpr key = new LuaConstant(this.ExpectName());
                    this.m_pos++;
                    fields.Add(new KeyValuePair<LuaExpr, LuaExpr>(key, this.ParseExpr(0)));
                }
                else
                {
                    fields.Add(new KeyValuePair<LuaExpr, LuaExpr>(new LuaConstant(position++), this.ParseExpr(0)));
                }
                if (!this.Accept(",") && !this.Accept(";"))
                {
                    this.Expect("}");
                    break;
                }
            }
            return new LuaTableExpr(fields);
        }
    }

    /// <summary>
    /// A sequence of statements, each with its line for the error text.
    /// </summary>
    internal sealed class LuaBlock
    {
        private readonly List<Action<Scope>> m_statements = new List<Action<Scope>>();
        private readonly List<int> m_lines = new List<int>();

        public void Add(int line, Action<Scope> statement)
        {
            this.m_statements.Add(statement);
            this.m_lines.Add(line);
        }

        public void Exec(Scope scope)
        {
            for (int i = 0; i < this.m_statements.Count; i++)
            {
                scope.Console.Step();
                try
                {
                    this.m_statements[i](scope);
                }
                catch (LuaError e) when (!e.Located)
                {
                    throw new LuaError(string.Format("stdin:{0}: {1}", this.m_lines[i], e.Message), true);
                }
            }
        }

        /// <summary>
        /// Runs a loop body; false when it breaks out.
        /// </summary>
        public bool ExecLoop(Scope scope)
        {
            try
            {
                this.Exec(scope);
                return true;
            }
            catch (LuaBreak)
            {
                return false;
            }
        }
    }

    internal abstract class LuaExpr
    {
        public abstract object Eval(Scope scope);

        public virtual List<object> EvalMulti(Scope scope)
        {
            return new List<object> { this.Eval(scope) };
        }

        /// <summary>
        /// How an error names the value: "global 'x'", "local 'x'", "field 'k'"; null if unnamed.
        /// </summary>
        public virtual string Describe(Scope scope)
        {
            return null;
        }

        public virtual void Assign(Scope scope, object value)
        {
            throw new LuaError("cannot assign");
        }

        /// <summary>
        /// Values of an expression list: the last one gives all its values.
        /// </summary>
        public static List<object> EvalList(List<LuaExpr> list, Scope scope)
        {
            List<object> values = new List<object>();
            for (int i = 0; i < list.Count; i++)
            {
                if (i == list.Count - 1)
                {
                    values.AddRange(list[i].EvalMulti(scope));
                }
                else
                {
                    values.Add(list[i].Eval(scope));
                }
            }
            return values;
        }
    }

    internal sealed class LuaConstant : LuaExpr
    {
        private readonly object m_value;

        public LuaConstant(object value)
        {
            this.m_value = value;
        }

        public object Value
        {
            get
            {
                return this.m_value;
            }
        }

        public override object Eval(Scope scope)
        {
            return this.m_value;
        }
    }

    internal sealed class LuaName : LuaExpr
    {
        private readonly string m_name;

        public LuaName(string name)
        {
            this.m_name = name;
        }

        public override object Eval(Scope scope)
        {
            object[] cell = scope.Find(this.m_name);
            return cell != null ? cell[0] : scope.Console.Globals.Get(this.m_name);
        }

        public override void Assign(Scope scope, object value)
        {
            object[] cell = scope.Find(this.m_name);
            if (cell != null)
            {
                cell[0] = value;
            }
            else
            {
                scope.Console.Globals.Set(this.m_name, value);
            }
        }

        public override string Describe(Scope scope)
        {
            return (scope.Find(this.m_name) != null ? "local '" : "global '") + this.m_name + "'";
        }
    }

    internal sealed class LuaIndex : LuaExpr
    {
        private readonly LuaExpr m_target;
        private readonly LuaExpr m_key;

        public LuaIndex(LuaExpr target, LuaExpr key)
        {
            this.m_target = target;
            this.m_key = key;
        }

        public override object Eval(Scope scope)
        {
            object target = this.m_target.Eval(scope);
            return Lua.Index(scope, target, this.m_key.Eval(scope), this.m_target.Describe(scope));
        }

        public override void Assign(Scope scope, object value)
        {
            object target = this.m_target.Eval(scope);
            LuaTable table = target as LuaTable;
            if (table == null)
            {
                throw new LuaError(Lua.Problem("index", this.m_target.Describe(scope), target));
            }
            table.Set(this.m_key.Eval(scope), value);
        }

        public override string Describe(Scope scope)
        {
            LuaConstant key = this.m_key as LuaConstant;
            return key != null && key.Value is string ? "field '" + key.Value + "'" : null;
        }
    }

    internal sealed class LuaCall : LuaExpr
    {
        private readonly LuaExpr m_function;
        private readonly string m_method;
        private readonly List<LuaExpr> m_args;

        public LuaCall(LuaExpr function, string method, List<LuaExpr> args)
        {
            this.m_function = function;
            this.m_method = method;
            this.m_args = args;
        }

        public override object Eval(Scope scope)
        {
            return Lua.Arg(this.EvalMulti(scope), 0);
        }

        public override List<object> EvalMulti(Scope scope)
        {
            object function = this.m_function.Eval(scope);
            string description = this.m_function.Describe(scope);
            List<object> args = new List<object>();
            if (this.m_method != null)
            {
                args.Add(function);
                function = Lua.Index(scope, function, this.m_method, description);
                description = "method '" + this.m_method + "'";
            }
            args.AddRange(EvalList(this.m_args, scope));
            return Lua.Call(function, args, description);
        }
    }

    internal sealed class LuaParen : LuaExpr
    {
        private readonly LuaExpr m_inner;

        public LuaParen(LuaExpr inner)
        {
            this.m_inner = inner;
        }

        public override object Eval(Scope scope)
        {
            return this.m_inner.Eval(scope);
        }
    }

    internal sealed class LuaFunctionExpr : LuaExpr
    {
        private readonly string[] m_parameters;
        private readonly LuaBlock m_body;

        public LuaFunctionExpr(string[] parameters, LuaBlock body)
        {
            this.m_parameters = parameters;
            this.m_body = body;
        }

        public override object Eval(Scope scope)
        {
            LuaFunction function = new LuaFunction();
            function.Parameters = this.m_parameters;
            function.Body = this.m_body;
            function.Closure = scope;
            return function;
        }
    }

    internal sealed class LuaTableExpr : LuaExpr
    {
        private readonly List<KeyValuePair<LuaExpr, LuaExpr>> m_fields;

        public LuaTableExpr(List<KeyValuePair<LuaExpr, LuaExpr>> fields)
        {
            this.m_fields = fields;
        }

        public override object Eval(Scope scope)
        {
            LuaTable table = new LuaTable();
            foreach (KeyValuePair<LuaExpr, LuaExpr> field in this.m_fields)
            {
                table.Set(field.Key.Eval(scope), field.Value.Eval(scope));
            }
            return table;
        }
    }

    internal sealed class LuaUnary : LuaExpr
    {
        private readonly string m_op;
        private readonly LuaExpr m_operand;

        public LuaUnary(string op, LuaExpr operand)
        {
            this.m_op = op;
            this.m_operand = operand;
        }

        public override object Eval(Scope scope)
        {
            object value = this.m_operand.Eval(scope);
            switch (this.m_op)
            {
                case "not":
                    return !Lua.IsTrue(value);
                case "#":
                    if (value is string)
                    {
                        return (double)((string)value).Length;
                    }
                    if (value is LuaTable)
                    {
                        return (double)((LuaTable)value).Border();
                    }
                    throw new LuaError(Lua.Problem("get length of", this.m_operand.Describe(scope), value));
                default:
                    object number = Lua.ToNumber(value);
                    if (number == null)
                    {
                        throw new LuaError(Lua.Problem("perform arithmetic on", this.m_operand.Describe(scope), value));
                    }
                    return -(double)number;
            }
        }
    }

    internal sealed class LuaBinary : LuaExpr
    {
        private readonly string m_op;
        private readonly LuaExpr m_left;
        private readonly LuaExpr m_right;

        public LuaBinary(string op, LuaExpr left, LuaExpr right)
        {
            this.m_op = op;
            this.m_left = left;
            this.m_right = right;
        }

        public override object Eval(Scope scope)
        {
            object a = this.m_left.Eval(scope);
            if (this.m_op == "and")
            {
                return Lua.IsTrue(a) ? this.m_right.Eval(scope) : a;
            }
            if (this.m_op == "or")
            {
                return Lua.IsTrue(a) ? a : this.m_right.Eval(scope);
            }
            object b = this.m_right.Eval(scope);
            switch (this.m_op)
            {
                case "==":
                    return Lua.RawEquals(a, b);
                case "~=":
                    return !Lua.RawEquals(a, b);
                case "..":
                    if ((a is string || a is double) && (b is string || b is double))
                    {
                        return Lua.ToText(a) + Lua.ToText(b);
                    }
                    bool leftBad = !(a is string || a is double);
                    throw new LuaError(Lua.Problem("concatenate", leftBad ? this.m_left.Describe(scope) : this.m_right.Describe(scope), leftBad ? a : b));
                case "<":
                case "<=":
                case ">":
                case ">=":
                    return this.Compare(a, b);
            }
            object x = Lua.ToNumber(a);
            object y = Lua.ToNumber(b);
            if (x == null || y == null)
            {
                bool leftBad = x == null;
                throw new LuaError(Lua.Problem("perform arithmetic on", leftBad ? this.m_left.Describe(scope) : this.m_right.Describe(scope), leftBad ? a : b));
            }
            double p = (double)x;
            double q = (double)y;
            switch (this.m_op)
            {
                case "+":
                    return p + q;
                case "-":
                    return p - q;
                case "*":
                    return p * q;
                case "/":
                    return p / q;
                case "%":
                    return p - Math.Floor(p / q) * q;
                default:
                    return Math.Pow(p, q);
            }
        }

        private object Compare(object a, object b)
        {
            int order;
            if (a is double && b is double)
            {
                order = ((double)a).CompareTo((double)b);
            }
            else if (a is string && b is string)
            {
                order = string.CompareOrdinal((string)a, (string)b);
            }
            else
            {
                string ta = Lua.TypeName(a);
                string tb = Lua.TypeName(b);
                throw new LuaError(ta == tb ? "attempt to compare two " + ta + " values" : "attempt to compare " + ta + " with " + tb);
            }
            switch (this.m_op)
            {
                case "<":
                    return order < 0;
                case "<=":
                    return order <= 0;
                case ">":
                    return order > 0;
                default:
                    return order >= 0;
            }
        }
    }
}

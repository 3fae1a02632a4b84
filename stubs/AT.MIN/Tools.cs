// Stand-in for AT.MIN, the C# port of the C printf family that DD formats its localized
// messages with: Tools.sprintf(format, args), also called as an extension ("fmt".sprintf(args)).
// Own code, written from the callers: it formats C printf conversions
// (%[n$][flags][width][.precision][length]conversion) and the %@ object conversion that the
// message texts may carry.
using System;
using System.Globalization;
using System.Text;

namespace AT.MIN
{
    /// <summary>Tools.sprintf called on the format string ("%d files".sprintf(n)).</summary>
    public static class ToolsExtensions
    {
        public static string sprintf(this string Format, params object[] Parameters)
        {
            return Tools.sprintf(Format, Parameters);
        }
    }

    public static class Tools
    {
        /// <summary>
        /// Formats like C's sprintf. Conversions: d i u o x X f F e E g G c s S @ p %. Flags
        /// - + space # 0 and ' (thousands grouping); width and precision may be numbers or *;
        /// length modifiers (h hh l ll L q j z t I I32 I64) are read and ignored, since the
        /// argument itself carries its size. Arguments may be picked by position (%2$s). A
        /// conversion without an argument is written as it stands.
        /// </summary>
        public static string sprintf(string Format, params object[] Parameters)
        {
            if (Format == null)
                return string.Empty;
            if (Parameters == null)
                Parameters = new object[] { null };

            var sb = new StringBuilder(Format.Length + 16);
            int next = 0;
            int i = 0;
            while (i < Format.Length)
            {
                char ch = Format[i];
                if (ch != '%')
                {
                    sb.Append(ch);
                    i++;
                    continue;
                }

                int start = i;
                i++;
                if (i >= Format.Length)
                {
                    sb.Append('%');
                    break;
                }
                if (Format[i] == '%')
                {
                    sb.Append('%');
                    i++;
                    continue;
                }

                // Positional argument: digits followed by '$'.
                int position = -1;
                int j = i;
                while (j < Format.Length && char.IsDigit(Format[j]))
                    j++;
                if (j > i && j < Format.Length && Format[j] == '$')
                {
                    position = int.Parse(Format.Substring(i, j - i), CultureInfo.InvariantCulture) - 1;
                    i = j + 1;
                }

                // Flags.
                bool left = false, plus = false, space = false, alt = false, zero = false, group = false;
                for (; i < Format.Length; i++)
                {
                    char f = Format[i];
                    if (f == '-') left = true;
                    else if (f == '+') plus = true;
                    else if (f == ' ') space = true;
                    else if (f == '#') alt = true;
                    else if (f == '0') zero = true;
                    else if (f == '\'') group = true;
                    else break;
                }

                // Width.
                int width = -1;
                if (i < Format.Length && Format[i] == '*')
                {
                    i++;
                    width = ToInt(TakeArg(Parameters, ref next, -1, out _));
                    if (width < 0)
                    {
                        left = true;
                        width = -width;
                    }
                }
                else
                {
                    int w = ReadNumber(Format, ref i);
                    if (w >= 0) width = w;
                }

                // Precision.
                int precision = -1;
                if (i < Format.Length && Format[i] == '.')
                {
                    i++;
                    if (i < Format.Length && Format[i] == '*')
                    {
                        i++;
                        precision = ToInt(TakeArg(Parameters, ref next, -1, out _));
                    }
                    else
                    {
                        int p = ReadNumber(Format, ref i);
                        precision = p < 0 ? 0 : p;
                    }
                }

                // Length modifiers: read past them.
                while (i < Format.Length)
                {
                    char m = Format[i];
                    if (m == 'h' || m == 'l' || m == 'L' || m == 'q' || m == 'j' || m == 'z' || m == 't')
                    {
                        i++;
                    }
                    else if (m == 'I')
                    {
                        i++;
                        if (i + 1 < Format.Length && ((Format[i] == '6' && Format[i + 1] == '4') || (Format[i] == '3' && Format[i + 1] == '2')))
                            i += 2;
                    }
                    else
                    {
                        break;
                    }
                }

                if (i >= Format.Length)
                {
                    sb.Append(Format, start, Format.Length - start);
                    break;
                }

                char conv = Format[i];
                i++;
                if ("diuoxXfFeEgGcsS@p".IndexOf(conv) < 0)
                {
                    // Not a conversion: keep the text as written.
                    sb.Append(Format, start, i - start);
                    continue;
                }

                object arg = TakeArg(Parameters, ref next, position, out bool found);
                if (!found)
                {
                    sb.Append(Format, start, i - start);
                    continue;
                }

                string body;
                string sign = string.Empty;
                bool numeric = true;
                switch (conv)
                {
                    case 'd':
                    case 'i':
                        {
                            decimal v = ToInteger(arg);
                            if (v < 0) { sign = "-"; v = -v; }
                            else if (plus) sign = "+";
                            else if (space) sign = " ";
                            body = v.ToString("0", CultureInfo.InvariantCulture);
                            if (group) body = Group(body);
                            body = IntegerPrecision(body, precision);
                            break;
                        }
                    case 'u':
                        {
                            body = ToUnsigned(arg).ToString(CultureInfo.InvariantCulture);
                            if (group) body = Group(body);
                            body = IntegerPrecision(body, precision);
                            break;
                        }
                    case 'o':
                        {
                            body = ToBase(ToUnsigned(arg), 8, false);
                            body = IntegerPrecision(body, precision);
                            if (alt && !body.StartsWith("0")) body = "0" + body;
                            break;
                        }
                    case 'x':
                    case 'X':
                    case 'p':
                        {
                            ulong v = arg is IntPtr ptr ? (ulong)ptr.ToInt64() : ToUnsigned(arg);
                            body = ToBase(v, 16, conv == 'X');
                            body = IntegerPrecision(body, precision);
                            if ((alt && v != 0) || conv == 'p') sign = conv == 'X' ? "0X" : "0x";
                            break;
                        }
                    case 'f':
                    case 'F':
                    case 'e':
                    case 'E':
                    case 'g':
                    case 'G':
                        {
                            double v = ToDouble(arg);
                            if (v < 0 || (v == 0 && double.IsNegative(v))) { sign = "-"; v = -v; }
                            else if (plus) sign = "+";
                            else if (space) sign = " ";
                            body = FormatFloat(v, conv, precision < 0 ? 6 : precision, alt, group);
                            if (double.IsNaN(v) || double.IsInfinity(v)) zero = false;
                            break;
                        }
                    case 'c':
                        {
                            numeric = false;
                            if (arg is char c) body = c.ToString();
                            else if (arg is string s) body = s.Length > 0 ? s.Substring(0, 1) : string.Empty;
                            else body = ((char)ToInt(arg)).ToString();
                            break;
                        }
                    default: // s S @
                        {
                            numeric = false;
                            body = ToText(arg);
                            if (precision >= 0 && body.Length > precision)
                                body = body.Substring(0, precision);
                            break;
                        }
                }

                int length = sign.Length + body.Length;
                if (width > length)
                {
                    int pad = width - length;
                    if (left)
                        sb.Append(sign).Append(body).Append(' ', pad);
                    else if (zero && numeric && (precision < 0 || "fFeEgG".IndexOf(conv) >= 0))
                        sb.Append(sign).Append('0', pad).Append(body);
                    else
                        sb.Append(' ', pad).Append(sign).Append(body);
                }
                else
                {
                    sb.Append(sign).Append(body);
                }
            }
            return sb.ToString();
        }

        private static int ReadNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && char.IsDigit(s[i]))
                i++;
            if (i == start)
                return -1;
            return int.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        private static object TakeArg(object[] args, ref int next, int position, out bool found)
        {
            int index = position >= 0 ? position : next++;
            found = index < args.Length;
            return found ? args[index] : null;
        }

        private static bool IsNumber(object o)
        {
            return o is sbyte || o is byte || o is short || o is ushort || o is int || o is uint
                || o is long || o is ulong || o is float || o is double || o is decimal;
        }

        private static decimal ToInteger(object o)
        {
            switch (o)
            {
                case null: return 0;
                case bool b: return b ? 1 : 0;
                case char c: return c;
                case Enum e: return Convert.ToDecimal(Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                case float f: return double.IsNaN(f) || double.IsInfinity(f) ? 0 : (decimal)Math.Truncate((double)f);
                case double d: return double.IsNaN(d) || double.IsInfinity(d) ? 0 : (decimal)Math.Truncate(d);
                case decimal m: return Math.Truncate(m);
                case IntPtr p: return p.ToInt64();
                case string s:
                    return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal r) ? Math.Truncate(r) : 0;
            }
            if (IsNumber(o))
                return Convert.ToDecimal(o, CultureInfo.InvariantCulture);
            return 0;
        }

        private static ulong ToUnsigned(object o)
        {
            // A negative value is shown as C shows it: its two's complement in the value's own size.
            switch (o)
            {
                case sbyte v: return (byte)v;
                case short v: return (ushort)v;
                case int v: return (uint)v;
                case long v: return (ulong)v;
                case ulong v: return v;
            }
            decimal d = ToInteger(o);
            if (d < 0)
                return unchecked((ulong)(long)Math.Max(d, long.MinValue));
            return d > ulong.MaxValue ? ulong.MaxValue : (ulong)d;
        }

        private static int ToInt(object o)
        {
            decimal d = ToInteger(o);
            if (d > int.MaxValue) return int.MaxValue;
            if (d < int.MinValue) return int.MinValue;
            return (int)d;
        }

        private static double ToDouble(object o)
        {
            switch (o)
            {
                case null: return 0;
                case bool b: return b ? 1 : 0;
                case char c: return c;
                case string s:
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 0;
                case TimeSpan t: return t.TotalSeconds;
                case Enum e: return (double)ToInteger(e);
            }
            if (IsNumber(o))
                return Convert.ToDouble(o, CultureInfo.InvariantCulture);
            return 0;
        }

        private static string ToText(object o)
        {
            if (o == null)
                return "(null)";
            if (o is IFormattable f)
                return f.ToString(null, CultureInfo.CurrentCulture);
            return o.ToString();
        }

        private static string ToBase(ulong v, int radix, bool upper)
        {
            if (v == 0)
                return "0";
            string digits = upper ? "0123456789ABCDEF" : "0123456789abcdef";
            var chars = new StringBuilder();
            while (v != 0)
            {
                chars.Insert(0, digits[(int)(v % (ulong)radix)]);
                v /= (ulong)radix;
            }
            return chars.ToString();
        }

        private static string IntegerPrecision(string body, int precision)
        {
            if (precision == 0 && body == "0")
                return string.Empty;
            if (precision > body.Length)
                return new string('0', precision - body.Length) + body;
            return body;
        }

        private static string Group(string digits)
        {
            int dot = digits.IndexOf('.');
            string whole = dot < 0 ? digits : digits.Substring(0, dot);
            string rest = dot < 0 ? string.Empty : digits.Substring(dot);
            string separator = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            var sb = new StringBuilder();
            for (int k = 0; k < whole.Length; k++)
            {
                if (k > 0 && (whole.Length - k) % 3 == 0)
                    sb.Append(separator);
                sb.Append(whole[k]);
            }
            return sb.ToString() + rest;
        }

        private static string FormatFloat(double v, char conv, int precision, bool alt, bool group)
        {
            bool upper = char.IsUpper(conv);
            if (double.IsNaN(v))
                return upper ? "NAN" : "nan";
            if (double.IsInfinity(v))
                return upper ? "INF" : "inf";

            string s;
            switch (char.ToLowerInvariant(conv))
            {
                case 'f':
                    s = v.ToString("F" + precision, CultureInfo.InvariantCulture);
                    if (alt && precision == 0) s += ".";
                    if (group) s = Group(s);
                    break;
                case 'e':
                    s = Exponent(v, precision, upper);
                    break;
                default: // g
                    {
                        int p = precision == 0 ? 1 : precision;
                        int exp = v == 0 ? 0 : (int)Math.Floor(Math.Log10(v));
                        // The exponent after rounding to p digits decides the style, as in C.
                        if (v != 0)
                        {
                            string probe = v.ToString("E" + (p - 1), CultureInfo.InvariantCulture);
                            exp = int.Parse(probe.Substring(probe.IndexOf('E') + 1), CultureInfo.InvariantCulture);
                        }
                        if (exp < -4 || exp >= p)
                        {
                            s = Exponent(v, p - 1, upper);
                            if (!alt)
                            {
                                int e = s.IndexOfAny(new[] { 'e', 'E' });
                                s = TrimZeros(s.Substring(0, e)) + s.Substring(e);
                            }
                        }
                        else
                        {
                            s = v.ToString("F" + Math.Max(0, p - 1 - exp), CultureInfo.InvariantCulture);
                            if (!alt)
                                s = TrimZeros(s);
                            if (group) s = Group(s);
                        }
                        break;
                    }
            }
            return s;
        }

        private static string Exponent(double v, int precision, bool upper)
        {
            string s = v.ToString((upper ? "E" : "e") + precision, CultureInfo.InvariantCulture);
            // .NET writes three exponent digits (1.5e+003); C writes at least two.
            int e = s.IndexOfAny(new[] { 'e', 'E' });
            string mantissa = s.Substring(0, e + 2);
            string digits = s.Substring(e + 2).TrimStart('0');
            if (digits.Length < 2) digits = digits.PadLeft(2, '0');
            return mantissa + digits;
        }

        private static string TrimZeros(string s)
        {
            if (s.IndexOf('.') < 0)
                return s;
            s = s.TrimEnd('0');
            return s.EndsWith(".") ? s.Substring(0, s.Length - 1) : s;
        }
    }
}

namespace AT.MIN.Common
{
    // Named by a using directive in DD; nothing in it is called.
}

namespace MIN.Tools
{
    // Named by a using directive in DD; nothing in it is called.
}

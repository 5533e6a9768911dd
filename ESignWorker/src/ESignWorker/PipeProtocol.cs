/*
 * Carries text messages over a stream and splits them into fields. A sender runs Escape on each
 * field and joins the results with '|'. Write then adds a 4-byte length in front of the UTF-8
 * bytes. On the other side, Read collects exactly that many bytes, and Parse splits on every '|'
 * that is not escaped and undoes each field's escapes.
 */
namespace ESignWorker
{
    /// <summary>
    /// Простий текстовий протокол. Повідомлення = поля, розділені '|'.
    /// Усередині поля спецсимволи екрануються (\\ , \p , \n , \r).
    ///   Запит:   CMD|<name>|<arg1>|<arg2>|...
    ///   Відповідь: RESPONSE|<ok 1/0>|<errorCode>|<escaped errorStr>|<escaped data>
    /// </summary>
    internal static class PipeProtocol
    {
        public static string Escape(string s)
        {
            // Backslashes are doubled first so that the backslashes added for '|', CR and LF are
            // not doubled again; a null becomes an empty field, and "a|b" becomes "a\pb".
            return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        public static string[] Parse(string s)
        {
            var parts = new System.Collections.Generic.List<string>();
            var cur = new System.Text.StringBuilder();
            bool esc = false;
            foreach (char c in s)
            {
                // Only a '|' with no unconsumed backslash before it ends a field.
                if (!esc && c == '|') { parts.Add(Unescape(cur.ToString())); cur.Clear(); continue; }
                cur.Append(c);
                // The character after a backslash clears the flag, so an escaped backslash
                // followed by '|' still splits the fields.
                if (esc) { esc = false; continue; }
                if (c == '\\') esc = true;
            }
            // The last field is added after the loop, so an empty string gives one empty field and
            // n separators give n+1 fields.
            parts.Add(Unescape(cur.ToString()));
            return parts.ToArray();
        }

        private static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder();
            bool esc = false;
            foreach (char c in s)
            {
                if (!esc && c == '\\') { esc = true; continue; }
                // Any other escaped character stands for itself, so a doubled backslash gives one
                // backslash.
                if (esc) { sb.Append(c == 'p' ? '|' : c == 'n' ? '\n' : c == 'r' ? '\r' : c); esc = false; continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // framed: 4-byte length + UTF8
        public static void Write(System.IO.Stream s, string v)
        {
            var b = System.Text.Encoding.UTF8.GetBytes(v ?? "");
            s.Write(System.BitConverter.GetBytes(b.Length), 0, 4);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        public static string Read(System.IO.Stream s)
        {
            int len = System.BitConverter.ToInt32(ReadN(s, 4), 0);
            // A negative length or one over 16 MiB is rejected before the buffer is allocated.
            if (len < 0 || len > 16 * 1024 * 1024) throw new System.IO.InvalidDataException();
            return System.Text.Encoding.UTF8.GetString(ReadN(s, len));
        }
        private static byte[] ReadN(System.IO.Stream s, int n)
        {
            var buf = new byte[n]; int off = 0;
            // Stream.Read may return fewer bytes than asked for, so the loop runs until n bytes
            // arrive; zero means the peer closed.
            while (off < n) { int r = s.Read(buf, off, n - off); if (r <= 0) throw new System.IO.EndOfStreamException(); off += r; }
            return buf;
        }
    }
}

/*
 * Runs signing commands in a separate worker process and talks to it over a local named pipe.
 * PipeClient starts ESignWorker.exe from this assembly's folder when no connection exists, then
 * sends each command as one length-prefixed UTF-8 message and waits for one reply. PipeProtocol
 * joins the command and its arguments with '|', escaping backslash, '|' and line breaks, and Parse
 * splits replies by the same rules. ProcessHolder wraps the started worker. A single lock keeps
 * each request and its reply together, and Dispose sends SHUTDOWN before closing the pipe and
 * waiting for the worker.
 */
namespace ESignLib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    internal sealed class PipeClient : IDisposable
    {
        private NamedPipeClientStream pipe;
        private ProcessHolder process;
        private readonly object sync = new object();

        /// <summary>
        /// Hooking ProcessExit makes the worker receive SHUTDOWN even if the caller never disposes;
        /// Dispose removes the handler again.
        /// </summary>
        public PipeClient() => AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

        private void OnProcessExit(object sender, EventArgs e) => Dispose();

        public string Send(string command, params string[] args)
        {
            lock (sync)
            {
                Ensure();
                try
                {
                    // Request and reply both happen under the lock, so concurrent callers cannot
                    // read each other's replies.
                    PipeProtocol.Write(pipe, PipeProtocol.Make(command, args));
                    return PipeProtocol.Read(pipe);
                }
                catch
                {
                    // Dropping the pipe on any failure makes the next Send go through Ensure,
                    // which reconnects and restarts the worker if it has exited; the original
                    // exception is still rethrown.
                    try { pipe?.Dispose(); } catch { }
                    pipe = null;
                    throw;
                }
            }
        }

        private void Ensure()
        {
            if (pipe != null && pipe.IsConnected)
                return;

            try { pipe?.Dispose(); } catch { }
            pipe = null;

            var exe = Path.Combine(Path.GetDirectoryName(typeof(ESign).Assembly.Location), "ESignWorker.exe");
            if (!File.Exists(exe))
                throw new FileNotFoundException("ESignWorker.exe not found", exe);

            // Each round tries to connect with a 300 ms timeout, starts the worker only if none is
            // running or it has exited, then sleeps 100 ms. Because the connect comes first, a
            // worker already serving this pipe name is reused without starting another.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    pipe = new NamedPipeClientStream(".", PipeProtocol.Name, PipeDirection.InOut);
                    pipe.Connect(300);
                    if (pipe.IsConnected)
                        return;
                }
                catch
                {
                    try { pipe?.Dispose(); } catch { }
                    pipe = null;
                }

                if (process == null || process.HasExited)
                {
                    process?.Dispose();
                    // A failed start is swallowed and retried in later rounds until the 15-second
                    // deadline produces the TimeoutException.
                    try { process = new ProcessHolder(exe); } catch { process = null; }
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("ESignWorker did not start.");
        }

        public void Dispose()
        {
            lock (sync)
            {
                try
                {
                    // SHUTDOWN is sent only over a live connection, and its reply is read so the
                    // worker has handled it before the pipe closes; any error here is ignored.
                    if (pipe != null && pipe.IsConnected)
                    {
                        PipeProtocol.Write(pipe, PipeProtocol.Make("SHUTDOWN"));
                        PipeProtocol.Read(pipe);
                    }
                }
                catch { }

                try { pipe?.Dispose(); } catch { }

                // Gives the worker up to 2 seconds to exit; it is not killed if it is still
                // running.
                try { process?.Wait(); } catch { }
                process?.Dispose();

                pipe = null;
                process = null;
                AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            }
        }
    }

    internal sealed class ProcessHolder : IDisposable
    {
        private Process p;
        public bool HasExited
        {
            get
            {
                // A missing process, or one whose state cannot be queried, counts as exited, so
                // Ensure will start a new one.
                try { return p == null || p.HasExited; }
                catch { return true; }
            }
        }

        public ProcessHolder(string exe)
        {
            p = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        public void Wait()
        {
            try { if (p != null && !p.HasExited) p.WaitForExit(2000); } catch { }
        }

        public void Dispose() => p?.Dispose();
    }

    internal static class PipeProtocol
    {
        public const string Name = "ESignWorker_1";

        public static string Make(string command, params string[] args)
        {
            var sb = new StringBuilder(command);
            foreach (var arg in args) sb.Append('|').Append(Escape(arg));
            return sb.ToString();
        }

        public static string Escape(string s)
        {
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again. Example: a|b becomes a\pb.
            return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        public static string[] Parse(string s)
        {
            var parts = new List<string>();
            var cur = new StringBuilder();
            bool esc = false;
            for (int i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                // A '|' right after a backslash stays inside the field. Fields keep their escapes
                // until Unescape, so 1|x\pY parses to "1" and "x|Y".
                if (!esc && ch == '|')
                {
                    parts.Add(Unescape(cur.ToString()));
                    cur.Clear();
                }
                else
                {
                    cur.Append(ch);
                    if (esc) esc = false;
                    else if (ch == '\\') esc = true;
                }
            }
            // The last field is added after the loop, so an empty string gives one empty field and
            // a trailing '|' gives an empty last field.
            parts.Add(Unescape(cur.ToString()));
            return parts.ToArray();
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            bool esc = false;
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (!esc && c == '\\') { esc = true; continue; }
                if (esc)
                {
                    switch (c)
                    {
                        case 'p': sb.Append('|'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'n': sb.Append('\n'); break;
                        case '\\': sb.Append('\\'); break;
                        // An unknown escape yields the character itself, and a lone trailing
                        // backslash is dropped.
                        default: sb.Append(c); break;
                    }
                    esc = false;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static void Write(Stream s, string v)
        {
            var b = Encoding.UTF8.GetBytes(v ?? "");
            // The 4-byte length prefix uses BitConverter's machine byte order, which Read decodes
            // the same way.
            s.Write(BitConverter.GetBytes(b.Length), 0, 4);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        public static string Read(Stream s)
        {
            int len = BitConverter.ToInt32(ReadN(s, 4), 0);
            // Negative lengths and lengths over 16 MiB are rejected before the buffer is
            // allocated.
            if (len < 0 || len > 16 * 1024 * 1024) throw new InvalidDataException();
            return Encoding.UTF8.GetString(ReadN(s, len));
        }

        private static byte[] ReadN(Stream s, int n)
        {
            var buf = new byte[n];
            int off = 0;
            while (off < n)
            {
                // Read may return fewer bytes than asked, so the loop continues until n bytes
                // arrive; a return of 0 means the pipe closed.
                int r = s.Read(buf, off, n - off);
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
            return buf;
        }
    }
}

/*
 * Runs a named-pipe loop that reads framed requests, sends each one to a single shared ESignEngine
 * and writes back one framed RESPONSE per request. The engine is created once and outlives client
 * connections, so flags set on it by one client stay in force for later clients. A connection is
 * served until a read fails, and then a fresh pipe instance waits for the next client. SHUTDOWN
 * finalizes the library, replies, and makes Run return.
 */
using System;
using System.IO.Pipes;

namespace ESignWorker
{
    /// <summary>
    /// Named pipe сервер. Обробляє клієнтів по одному і завершується після SHUTDOWN.
    /// </summary>
    internal static class PipeServer
    {
        public static void Run()
        {
            var engine = new ESignEngine();
            while (true)
            {
                // One server instance is allowed for this name, so clients are served one after
                // another.
                using (var pipe = new NamedPipeServerStream("ESignWorker_1", PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.None))
                {
                    pipe.WaitForConnection();
                    while (pipe.IsConnected)
                    {
                        string req;
                        // Any read failure, whether the peer disconnecting or a rejected length,
                        // ends only this connection and loops to a new pipe.
                        try { req = Read(pipe); }
                        catch { break; }

                        var args = PipeProtocol.Parse(req);
                        bool stop;
                        string resp = Execute(engine, args, out stop);
                        // A client that left before its reply ends only its own connection.
                        try { Write(pipe, resp); }
                        catch { if (!stop) break; }
                        // Returning only after the reply is attempted lets the SHUTDOWN client
                        // receive OK first; a failed write on SHUTDOWN still stops the server.
                        if (stop) return;
                    }
                }
            }
        }

        /// <summary>
        /// Fields are read by position, so a missing required field or a non-numeric offset throws,
        /// and the catch below turns that into code -1 with the exception message.
        /// </summary>
        private static string Execute(ESignEngine e, string[] a, out bool stop)
        {
            stop = false;
            try
            {
                if (a.Length == 0) return Resp(false, -1, "Empty command");
                switch (a[0])
                {
                    case "HELLO":
                        return Resp(true, 0, "OK");
                    case "INIT":
                        return DoInit(e, a);
                    case "SET_DEFAULT_SETTINGS":
                        return Do(e, e.SetDefaultSettings(a.Length > 1 && a[1] == "1"));
                    case "SIGN_FILE":
                        // SIGN_FILE|path|<0/1>|hash|raw
                        e.UseHashSign = a.Length > 3 && a[3] == "1"; e.UseRawSign = a.Length > 4 && a[4] == "1";
                        // The flags stay set on the engine for later commands, and absent flag
                        // fields count as 0, so "SIGN_FILE|x" signs with every option off.
                        return Do(e, e.SignFile(a[1], a.Length > 2 && a[2] == "1"));
                    case "APPEND_SIGN":
                        // APPEND_SIGN|path|<0/1>|hash|raw|resign
                        e.UseHashSign = a.Length > 3 && a[3] == "1"; e.UseRawSign = a.Length > 4 && a[4] == "1";
                        e.ResignIfSigned = a.Length > 5 && a[5] == "1";
                        return Do(e, e.AppendSignToFile(a[1], a.Length > 2 && a[2] == "1"));
                    case "READ_KEY_FILE":
                        return Do(e, e.ReadPrivKeyFromFile(a[1], a[2]));
                    case "READ_KEY_MEDIA":
                        // READ_KEY_MEDIA|media|login|headerOffset|bodyOffset
                        return Do(e, e.ReadPrivKeyFromMedia(a[1], string.IsNullOrEmpty(a[2]) ? null : a[2],
                            int.Parse(a[3]), int.Parse(a[4])));
                    case "CLEAR_KEY":
                        return Do(e, e.ClearPrivKey());
                    // This engine call returns an int code instead of a bool, so DoCode builds the
                    // reply.
                    case "SET_FILE_STORE":
                        // SET_FILE_STORE|path
                        return DoCode(e, e.SetFileStoreSettings(a[1]));
                    case "GET_CERT_PATH":
                        // This is the only command that returns data, carried escaped in the fifth
                        // field.
                        return Resp(e.GetCertificatesPath(out var cp), e.ErrorCode, e.ErrorStr, cp);
                    case "SHUTDOWN":
                        stop = true;
                        // Errors from Finalize are swallowed, so SHUTDOWN always reports OK.
                        try { EUSignCP.IEUSignCP.Finalize(); } catch { }
                        return Resp(true, 0, "OK");
                    default:
                        return Resp(false, -1, "Unknown command: " + a[0]);
                }
            }
            catch (Exception ex)
            {
                return Resp(false, -1, ex.Message);
            }
        }

        /// <summary>
        /// Flags are assigned one by one before InitLib is called, so "INIT|p|1|0" sets UI and
        /// offline mode and then throws at a[4], which leaves those two flags changed.
        /// </summary>
        private static string DoInit(ESignEngine e, string[] a)
        {
            // INIT|path|uiMode|offlineMode|useTime|timeServer|timePort
            e.UseUImode = a[2] == "1";
            e.UseOfflineMode = a[3] == "1";
            e.UseTimeInSign = a[4] == "1";
            e.TimeServer = a[5]; e.TimePort = a[6];
            return Do(e, e.InitLib(a[1]));
        }

        private static string Do(ESignEngine e, bool ok)
        {
            return Resp(ok, e.ErrorCode, e.ErrorStr);
        }
        /// <summary>
        /// Success is exactly a zero code, and that code is passed through as the error code.
        /// </summary>
        private static string DoCode(ESignEngine e, int c)
        {
            return Resp(c == 0, c, e.ErrorStr);
        }
        /// <summary>
        /// Escaping the message and the data keeps the reply at five fields: Resp(false, -1, "a|b")
        /// gives "RESPONSE|0|-1|a\pb|".
        /// </summary>
        private static string Resp(bool ok, int code, string msg, string data = "")
        {
            return "RESPONSE|" + (ok ? "1" : "0") + "|" + code + "|" + PipeProtocol.Escape(msg ?? "") + "|" + PipeProtocol.Escape(data ?? "");
        }

        private static void Write(System.IO.Stream s, string v)
        {
            PipeProtocol.Write(s, v);
        }
        private static string Read(System.IO.Stream s)
        {
            return PipeProtocol.Read(s);
        }
    }
}

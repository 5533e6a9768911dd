/*
 * Runs the pipe server until it returns after SHUTDOWN, and writes any exception that escapes it
 * to a log file instead of letting the process crash.
 */
using System;
using System.IO;

namespace ESignWorker
{
    internal class Program
    {
        private static void Main()
        {
            try
            {
                PipeServer.Run();
            }
            catch (Exception ex)
            {
                // best-effort: cannot report to service if pipe died, so log to file in the working directory
                try { File.WriteAllText("ESignWorker.error.log", ex.ToString()); } catch { }
            }
        }
    }
}

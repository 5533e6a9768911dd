/*
 * Signs one file from the command line: with fewer than three arguments it prints usage and exits
 * with 2. Otherwise it starts the library, using the optional fourth argument as the certificates
 * folder. It then reads the key file with the password, signs the file and prints each call's
 * error code and text.
 */
using System;
using ESignLib;

namespace ESignExample
{
    /// <summary>
    /// Signs a file with a key file: ESignExample.exe file keyFile password [certificatesFolder]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: ESignExample.exe file keyFile password [certificatesFolder]");
                return 2;
            }
            using (var sign = new ESign())
            {
                sign.InitLib(args.Length > 3 ? args[3] : null);
                Report("InitLib", sign);
                sign.ReadPrivKeyFromFile(args[1], args[2]);
                Report("ReadPrivKeyFromFile", sign);
                bool signed = sign.SignFile(args[0], false);
                Report("SignFile", sign);
                // Only the signing result sets the exit code, 0 or 1. The earlier calls are
                // reported but not checked, so signing is still tried after they fail.
                return signed ? 0 : 1;
            }
        }

        private static void Report(string call, ESign sign)
        {
            Console.WriteLine(call + ": " + sign.ErrorCode + " " + sign.ErrorStr);
        }
    }
}

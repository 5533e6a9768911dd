/*
 * These integration tests drive ESign through its calls and check the return values, ErrorCode,
 * ErrorStr and the files written beside a sample document. xUnit builds a new instance for every
 * test, so each test gets its own ESign and its own temporary folder, and Dispose releases both.
 * Signature files are checked as plain lines, by counting SIGNER lines and looking for the DATA
 * line. The last test bypasses ESign and speaks the pipe protocol itself. Each request is a
 * four-byte length followed by UTF-8 text, and each answer is one framed RESPONSE line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using ESignLib;
using Xunit;

// One pipe name serves every worker, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ESignLib.Tests
{
    /// <summary>
    /// Each test drives the real ESignWorker.exe beside ESignLib.dll over the pipe, with the sample
    /// keys of the signing library's stand-in, and shuts it down at the end.
    /// </summary>
    public class ESignTests : IDisposable
    {
        /// <summary>
        /// The folder holding ESignLib.dll. The worker executable and the KeyMedia sample keys are
        /// looked up here, not in the current directory.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(typeof(ESign).Assembly.Location);
        private static readonly string IvanenkoKey = Path.Combine(Bin, "KeyMedia", "Ivanenko", "Ivanenko.key");
        /// <summary>
        /// The expected ErrorStr when signing without a read key. It equals the library's
        /// description for PRIVATE_KEY_NOT_READ.
        /// </summary>
        private const string NoKey = "Особистий ключ не зчитано";
        /// <summary>
        /// The expected ErrorStr after a successful SignFile or AppendSignToFile. It differs from
        /// the library's description for code 0, even though ErrorCode is then 0.
        /// </summary>
        private const string Signed = "Файл успішно підписано";

        /// <summary>
        /// A fresh folder for every test instance, so files such as doc.txt.p7s from one test never
        /// meet another test's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "esign-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ESign sign = new ESign();

        public ESignTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // This runs after DisposeEndsTheWorker has already disposed the same ESign, so a
            // second Dispose must be harmless.
            sign.Dispose();
            // The recursive delete also removes every .p7s and .raw.sig the test left behind.
            Directory.Delete(dir, true);
        }

        private string NewFile(string name)
        {
            var path = Path.Combine(dir, name);
            // Writes 100 copies of a phrase that takes 33 bytes in UTF-8, which File.WriteAllText
            // writes without a byte order mark. Each file is therefore 3300 bytes, which the
            // detached-size check relies on.
            File.WriteAllText(path, string.Concat(Enumerable.Repeat("Договір поставки. ", 100)));
            return path;
        }

        private void ReadKey()
        {
            // The error text is the assertion message, so a failed setup shows why the key was
            // refused.
            Assert.True(sign.InitLib(null), sign.ErrorStr);
            Assert.True(sign.ReadPrivKeyFromFile(IvanenkoKey, "ivanenko-1"), sign.ErrorStr);
        }

        // Signer records of the stand-in's signed data.
        private static int Signers(string p7s)
        {
            // Counts lines that begin with SIGNER and a tab, one line per signer in the written
            // signature file.
            return File.ReadAllLines(p7s).Count(l => l.StartsWith("SIGNER\t"));
        }

        [Fact]
        public void GetCertificatesPathAnswersBeforeInitLibAndThenThePathThatInitLibSet()
        {
            string path;
            // Called before InitLib, it still succeeds with code 0. The path it gives is not
            // checked.
            Assert.True(sign.GetCertificatesPath(out path), sign.ErrorStr);
            Assert.Equal(0, sign.ErrorCode);

            Assert.True(sign.InitLib(dir), sign.ErrorStr);
            Assert.Equal(0, sign.ErrorCode);
            Assert.True(sign.GetCertificatesPath(out path), sign.ErrorStr);
            Assert.Equal(dir, path);
        }

        [Fact]
        public void SetDefaultSettingsKeepsSavedSettingsUnlessRecreated()
        {
            string path;
            Assert.True(sign.InitLib(dir), sign.ErrorStr);

            // Passing false leaves the saved certificates path as InitLib set it.
            Assert.True(sign.SetDefaultSettings(false), sign.ErrorStr);
            Assert.True(sign.GetCertificatesPath(out path));
            Assert.Equal(dir, path);

            // Passing true rewrites the settings, and the path then reads back empty.
            Assert.True(sign.SetDefaultSettings(true), sign.ErrorStr);
            Assert.True(sign.GetCertificatesPath(out path));
            Assert.Equal("", path);
        }

        [Fact]
        public void SetFileStoreSettingsChangesThePathReadBack()
        {
            string path;
            Assert.True(sign.InitLib(null), sign.ErrorStr);
            // Unlike the bool methods, this returns a code, 0 on success. The new folder is then
            // what GetCertificatesPath reports.
            Assert.Equal(0, sign.SetFileStoreSettings(dir));
            Assert.True(sign.GetCertificatesPath(out path));
            Assert.Equal(dir, path);
        }

        [Fact]
        public void ReadPrivKeyFromFileChecksFileAndPassword()
        {
            Assert.True(sign.InitLib(null), sign.ErrorStr);

            // An empty file name and an empty password are each refused with a text of their own.
            Assert.False(sign.ReadPrivKeyFromFile("", "ivanenko-1"));
            Assert.Equal("Не вказано файл з особистим ключем", sign.ErrorStr);
            Assert.False(sign.ReadPrivKeyFromFile(IvanenkoKey, ""));
            Assert.Equal("Не вказано пароль до файлу з особистим ключем", sign.ErrorStr);

            // A wrong password and a missing file both fail with nonzero codes, and the codes must
            // differ so a caller can tell them apart.
            Assert.False(sign.ReadPrivKeyFromFile(IvanenkoKey, "ivanenko-2"));
            int wrongPassword = sign.ErrorCode;
            Assert.NotEqual(0, wrongPassword);
            Assert.False(sign.ReadPrivKeyFromFile(Path.Combine(dir, "missing.key"), "ivanenko-1"));
            Assert.NotEqual(0, sign.ErrorCode);
            Assert.NotEqual(wrongPassword, sign.ErrorCode);

            // The right password then succeeds on the same ESign, and ErrorCode returns to 0 after
            // the failures.
            Assert.True(sign.ReadPrivKeyFromFile(IvanenkoKey, "ivanenko-1"), sign.ErrorStr);
            Assert.Equal(0, sign.ErrorCode);
        }

        [Fact]
        public void ReadPrivKeyFromMediaFindsTheDeviceByDescriptionByIndexOrByDefault()
        {
            // The two sample devices have different passwords, so each read shows which was chosen.
            Assert.True(sign.InitLib(null), sign.ErrorStr);
            Assert.True(sign.ReadPrivKeyFromMedia("petrenko-2", "Petrenko"), sign.ErrorStr);
            Assert.True(sign.ClearPrivKey(), sign.ErrorStr);
            // No description, only the indexes 0 and 1. Success with Petrenko's password shows
            // that these indexes pick that device.
            Assert.True(sign.ReadPrivKeyFromMedia("petrenko-2", null, 0, 1), sign.ErrorStr);
            Assert.True(sign.ClearPrivKey(), sign.ErrorStr);
            // With neither a description nor indexes, the default device is the one that accepts
            // Ivanenko's password.
            Assert.True(sign.ReadPrivKeyFromMedia("ivanenko-1"), sign.ErrorStr);
            Assert.Equal(0, sign.ErrorCode);
        }

        [Fact]
        public void SignFileWritesP7sWithTheDataOrDetached()
        {
            // '|' and Cyrillic in the name cross the pipe escaped and UTF-8 framed.
            var file = NewFile("Договір|1.txt");
            Assert.True(sign.InitLib(null), sign.ErrorStr);
            // With no key read yet, signing fails with NoKey even though the file exists.
            Assert.False(sign.SignFile(file, false));
            Assert.Equal(NoKey, sign.ErrorStr);

            Assert.True(sign.ReadPrivKeyFromFile(IvanenkoKey, "ivanenko-1"), sign.ErrorStr);
            Assert.False(sign.SignFile("", false));
            Assert.Equal("Файл для підпису не обрано", sign.ErrorStr);

            // The signature is written beside the file as file.p7s, with the file's data kept in
            // it.
            Assert.True(sign.SignFile(file, false), sign.ErrorStr);
            Assert.Equal(0, sign.ErrorCode);
            Assert.Equal(Signed, sign.ErrorStr);
            long withData = new FileInfo(file + ".p7s").Length;
            Assert.True(sign.SignFile(file, true), sign.ErrorStr);
            // With true the DATA line is dropped. The 3300-byte file takes 4400 base64 characters
            // there, so the detached .p7s must be shorter by more than the file's own 3300 bytes.
            Assert.True(new FileInfo(file + ".p7s").Length < withData - new FileInfo(file).Length);
        }

        [Fact]
        public void AppendSignToFileSignsANewFileAndReplacesItsOwnSignatureInAP7s()
        {
            var file = NewFile("doc.txt");
            ReadKey();
            // A plain file gets a new file.p7s with exactly one signer.
            Assert.True(sign.AppendSignToFile(file, false), sign.ErrorStr);
            Assert.Equal(1, Signers(file + ".p7s"));

            var first = File.ReadAllText(file + ".p7s");
            // Given a .p7s that the same key already signed, the old signature is replaced rather
            // than joined. The count stays at 1 while the content changes.
            Assert.True(sign.AppendSignToFile(file + ".p7s", false), sign.ErrorStr);
            Assert.Equal(Signed, sign.ErrorStr);
            Assert.Equal(1, Signers(file + ".p7s"));
            Assert.NotEqual(first, File.ReadAllText(file + ".p7s"));
            // No .tmp file may remain in the folder after a .p7s is rewritten.
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        }

        [Fact]
        public void AppendSignToFileAddsASecondSignerToAnExistingP7s()
        {
            var file = NewFile("lease.txt");
            var act = NewFile("act.txt");
            Assert.True(sign.InitLib(null), sign.ErrorStr);
            // Petrenko signs both files first, each into its own .p7s.
            Assert.True(sign.ReadPrivKeyFromMedia("petrenko-2", "Petrenko"), sign.ErrorStr);
            Assert.True(sign.SignFile(file, false), sign.ErrorStr);
            Assert.True(sign.SignFile(act, false), sign.ErrorStr);

            Assert.True(sign.ClearPrivKey(), sign.ErrorStr);
            Assert.True(sign.ReadPrivKeyFromMedia("ivanenko-1", "Ivanenko"), sign.ErrorStr);
            // Given the data file, Ivanenko's signature joins the existing file.p7s, which still
            // holds the file's bytes in its DATA line.
            Assert.True(sign.AppendSignToFile(file, false), sign.ErrorStr);
            Assert.Equal(2, Signers(file + ".p7s"));
            Assert.Contains("DATA\t" + Convert.ToBase64String(File.ReadAllBytes(file)), File.ReadAllText(file + ".p7s"));

            // Given the ".p7s" that only the other signer signed, the signature goes into it.
            Assert.True(sign.AppendSignToFile(act + ".p7s", false), sign.ErrorStr);
            Assert.Equal(2, Signers(act + ".p7s"));
            // The signature goes into act.txt.p7s itself, never into a new file with .p7s appended
            // a second time.
            Assert.False(File.Exists(act + ".p7s.p7s"));
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        }

        [Fact]
        public void RawSignWritesRawSigAndCannotBeAppendedTo()
        {
            var file = NewFile("doc.txt");
            ReadKey();
            // Raw mode writes file.raw.sig and no .p7s.
            sign.UseRawSign = true;
            Assert.True(sign.SignFile(file, false), sign.ErrorStr);
            Assert.True(File.Exists(file + ".raw.sig"));
            Assert.False(File.Exists(file + ".p7s"));

            // Appending to a file signed in raw mode is refused with a text of its own.
            Assert.False(sign.AppendSignToFile(file, false));
            Assert.Equal("Додавання підпису до простого підпису не підтримується", sign.ErrorStr);
        }

        [Fact]
        public void AppendSignToFileWithoutResignIfSignedRefusesItsOwnP7s()
        {
            var file = NewFile("doc.txt");
            ReadKey();
            Assert.True(sign.SignFile(file, false), sign.ErrorStr);
            var signedBefore = File.ReadAllText(file + ".p7s");

            // With re-signing off, appending to a .p7s that the current key already signed is
            // refused, and the file stays exactly as it was.
            sign.ResignIfSigned = false;
            Assert.False(sign.AppendSignToFile(file + ".p7s", false));
            Assert.Equal("Файл вже підписан користувачем. Перепідписати? - ні", sign.ErrorStr);
            Assert.Equal(signedBefore, File.ReadAllText(file + ".p7s"));
        }

        [Fact]
        public void HashSignKeepsTheSignatureInMemoryForTheNextAppend()
        {
            var file = NewFile("doc.txt");
            ReadKey();
            sign.UseHashSign = true;
            // In hash mode nothing can be appended before the first SignFile, so the call fails
            // with the missing-signature text.
            Assert.False(sign.AppendSignToFile(file, false));
            Assert.Equal("Підпис відсутній", sign.ErrorStr);

            // In this mode SignFile writes no .p7s. The signature stays inside ESign, and the next
            // append works on it.
            Assert.True(sign.SignFile(file, false), sign.ErrorStr);
            Assert.False(File.Exists(file + ".p7s"));
            Assert.True(sign.AppendSignToFile(file, false), sign.ErrorStr);
            Assert.Equal(Signed, sign.ErrorStr);

            // A second signer appends, and the signature in memory then holds both.
            Assert.True(sign.ClearPrivKey(), sign.ErrorStr);
            Assert.True(sign.ReadPrivKeyFromMedia("petrenko-2", "Petrenko"), sign.ErrorStr);
            // Petrenko's signature joins the one held in memory. With re-signing off, the next
            // append is refused because this key is already one of its signers.
            Assert.True(sign.AppendSignToFile(file, false), sign.ErrorStr);
            sign.ResignIfSigned = false;
            Assert.False(sign.AppendSignToFile(file, false));
            Assert.Equal("Файл вже підписан користувачем. Перепідписати? - ні", sign.ErrorStr);
        }

        [Fact]
        public void FailuresAfterASuccessAnswerTheirOwnErrorText()
        {
            var file = NewFile("doc.txt");
            ReadKey();
            Assert.True(sign.SignFile(file, false), sign.ErrorStr);
            sign.UseHashSign = true;
            // A failing call after a success must set its own ErrorStr instead of leaving Signed
            // in place.
            Assert.False(sign.SignFile(Path.Combine(dir, "missing.txt"), false));
            Assert.NotEqual(Signed, sign.ErrorStr);

            Assert.True(sign.ClearPrivKey(), sign.ErrorStr);
            var cleared = sign.ErrorStr;
            // A wrong password for Ivanenko's device and then an unknown device description each
            // leave a text different from the one before.
            Assert.False(sign.ReadPrivKeyFromMedia("ivanenko-1", "Petrenko"));
            var wrongPassword = sign.ErrorStr;
            Assert.NotEqual(cleared, wrongPassword);
            Assert.False(sign.ReadPrivKeyFromMedia("petrenko-2", "Sidorenko"));
            Assert.NotEqual(wrongPassword, sign.ErrorStr);
        }

        [Fact]
        public void ClearPrivKeyForgetsTheKey()
        {
            ReadKey();
            Assert.True(sign.ClearPrivKey(), sign.ErrorStr);
            // After ClearPrivKey, signing fails exactly as if no key had been read.
            Assert.False(sign.SignFile(NewFile("doc.txt"), false));
            Assert.Equal(NoKey, sign.ErrorStr);
        }

        [Fact]
        public void DisposeEndsTheWorker()
        {
            Assert.True(sign.InitLib(null), sign.ErrorStr);
            // Disposing ends the worker. The class's own Dispose then disposes the same ESign a
            // second time.
            sign.Dispose();
            using (var pipe = new NamedPipeClientStream(".", "ESignWorker_1", PipeDirection.InOut))
            {
                // Nothing listens on the pipe name any more, so a connection attempt times out
                // after 500 ms.
                Assert.Throws<TimeoutException>(() => pipe.Connect(500));
            }
        }

        private static string Ask(Stream pipe, string request)
        {
            // Frames a request as a four-byte length followed by the UTF-8 bytes. On a
            // little-endian machine HELLO goes as 5, 0, 0, 0 and then five bytes. The reply is
            // read back in the same frame.
            var body = Encoding.UTF8.GetBytes(request);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
            // The reader is not disposed, since disposing a BinaryReader closes the pipe that
            // later Ask calls still use.
            var reader = new BinaryReader(pipe, Encoding.UTF8);
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
        }

        [Fact]
        public void WorkerAnswersHelloRefusesBadCommandsAndEndsOnShutdown()
        {
            // Starts the worker directly rather than through ESign, with Bin as the working
            // directory so that relative files resolve there.
            var worker = Process.Start(new ProcessStartInfo(Path.Combine(Bin, "ESignWorker.exe"))
            {
                WorkingDirectory = Bin,
                UseShellExecute = false
            });
            using (var pipe = new NamedPipeClientStream(".", "ESignWorker_1", PipeDirection.InOut))
            {
                // Allows the worker up to 15 seconds to open the pipe.
                pipe.Connect(15000);
                // A reply reads as RESPONSE, a 1 or 0 flag, a code and a text, each followed by a
                // bar.
                Assert.Equal("RESPONSE|1|0|OK|", Ask(pipe, "HELLO"));
                // An empty or unknown command gets flag 0 and code -1, and the connection stays
                // usable for the next request.
                Assert.StartsWith("RESPONSE|0|-1|Unknown command: |", Ask(pipe, ""));
                Assert.StartsWith("RESPONSE|0|-1|Unknown command: NOPE|", Ask(pipe, "NOPE"));
                // A command short of its fields is answered, not fatal.
                Assert.StartsWith("RESPONSE|0|-1|", Ask(pipe, "READ_KEY_FILE"));
                // SHUTDOWN is answered with OK before the worker exits, which must happen within 5
                // seconds.
                Assert.Equal("RESPONSE|1|0|OK|", Ask(pipe, "SHUTDOWN"));
            }
            Assert.True(worker.WaitForExit(5000));
        }
    }
}

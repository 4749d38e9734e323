/*
 * Tests StorageUtils' Encryptor through files in a temporary folder that each test instance makes
 * for itself. The tests check that an encrypt and decrypt round trip restores the text, and that
 * bad input gives the matching ErrorCode without writing the destination. They also check that a
 * destination already holding the plain text is not rewritten. Two tests check logging: one reads
 * the log file beside StorageUtils.dll, and one loads a copy of the library in a separate
 * AppDomain whose log file cannot be opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using StorageUtils;
using Xunit;

namespace Tests
{
    public class EncryptorTests
    {
        /// <summary>
        /// EncryptDecrypt takes its flags as a long, so the enum values are cast once here.
        /// </summary>
        private const long Encrypt = (long)EncryptionFlag.Encrypt;
        private const long Decrypt = (long)EncryptionFlag.Decrypt;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private string Write(string name, string text)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string InFolder(string name)
        {
            return Path.Combine(_folder, name);
        }

        [Fact]
        public void EncryptedFileDecryptsToTheOriginal()
        {
            string plain = Write("plain.txt", "PIN 1234\nstudy uploaded");

            Assert.Equal((int)ErrorCode.OK, Encryptor.EncryptDecrypt(Encrypt, plain, InFolder("enc.txt"), "tests", ""));
            // The encrypted file must not show the plain text's words.
            Assert.DoesNotContain("PIN", File.ReadAllText(InFolder("enc.txt")));
            Write("back.txt", "");
            Assert.Equal((int)ErrorCode.OK, Encryptor.EncryptDecrypt(Decrypt, InFolder("enc.txt"), InFolder("back.txt"), "tests", ""));
            Assert.Equal(File.ReadAllText(plain), File.ReadAllText(InFolder("back.txt")));
        }

        [Fact]
        public void EncryptedTextDecryptsToTheOriginal()
        {
            Assert.Equal("UtilsLogging=3", Encryptor.Decrypt(Encryptor.Encrypt("UtilsLogging=3")));
        }

        // With no install folder in the registry, tests/GeneralCfgDEfault.ini beside StorageUtils.dll
        // sets UtilsLogging=3 under [ DEBUG ].
        [Fact]
        public void LogFileInTheInstallFolderGetsInfoLinesOnly()
        {
            // A fresh Guid makes this run's log lines distinct from earlier lines in the same
            // shared log file.
            string origin = "log test " + Guid.NewGuid();
            Encryptor.EncryptDecrypt(Encrypt, Write("log.txt", "text"), InFolder("log.enc"), origin, "");
            // Trace output from the test assembly must not reach the log, as the second assertion
            // checks.
            Trace.Write("other assembly's " + origin);
            Trace.WriteLine("other assembly's " + origin);

            string log = Path.Combine(Path.GetDirectoryName(typeof(Encryptor).Assembly.Location), "ZzzPatUtilsLog.log");
            // FileShare.ReadWrite lets the open succeed while the library may still hold the log
            // open for writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string text = reader.ReadToEnd();
                // Each line is checked on its own, so "Info" and the origin must appear on the
                // same line.
                Assert.Contains(text.Split('\n'), line => line.Contains("Info") && line.Contains(origin));
                Assert.DoesNotContain("other assembly's " + origin, text);
            }
        }

        // A copy of StorageUtils whose log file can't be opened, since a folder takes its name, runs without a log.
        [Fact]
        public void UnopenableLogFileLeavesLoggingOff()
        {
            // The new AppDomain loads from _folder, so it needs its own copy of the library, its
            // config, libkernel32.so and Tests.dll, which holds the callback.
            foreach (string name in new[] { "StorageUtils.dll", "StorageUtils.dll.config", "libkernel32.so", "Tests.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), InFolder(name));
            }
            // A folder with the log file's name makes opening that file fail in the copied
            // library.
            Directory.CreateDirectory(InFolder("ZzzPatUtilsLog.log"));
            AppDomain domain = AppDomain.CreateDomain("copy", null, new AppDomainSetup { ApplicationBase = _folder });
            // DoCallBack returns nothing, so the callback stores its results with SetData and they
            // are read back with GetData.
            domain.DoCallBack(DecryptMissingFileTwice);
            // Both calls must give their normal code, so a log that cannot be opened neither
            // throws nor changes a result, even on the second call.
            Assert.Equal(new[] { (int)ErrorCode.SourceFileNotFound, (int)ErrorCode.SourceFileNotFound }, domain.GetData("results"));
            // Unloading the domain releases the copied library.
            AppDomain.Unload(domain);
        }

        private static void DecryptMissingFileTwice()
        {
            string missing = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "missing.txt");
            int first = Encryptor.EncryptDecrypt(Decrypt, missing, missing + ".out", "tests", "");
            AppDomain.CurrentDomain.SetData("results", new[] { first, Encryptor.EncryptDecrypt(Decrypt, missing, missing + ".out", "tests", "") });
        }

        [Fact]
        public void BadSourceOrFlagsGiveTheirErrorCodes()
        {
            string plain = Write("plain.txt", "some text");
            Encryptor.EncryptDecrypt(Encrypt, plain, InFolder("enc.txt"), "tests", "");
            char[] altered = File.ReadAllText(InFolder("enc.txt")).ToCharArray();
            // The first character always changes: 'A' becomes 'B', and anything else becomes 'A'.
            altered[0] = altered[0] == 'A' ? 'B' : 'A';
            Write("altered.txt", new string(altered));

            Assert.Equal((int)ErrorCode.SourceFileNotFound, Encryptor.EncryptDecrypt(Decrypt, InFolder("missing.txt"), InFolder("out.txt"), "tests", ""));
            // A file of only whitespace counts as empty.
            Assert.Equal((int)ErrorCode.FileEmpty, Encryptor.EncryptDecrypt(Encrypt, Write("empty.txt", " \n"), InFolder("out.txt"), "tests", ""));
            // Flags of 0 ask for neither encryption nor decryption.
            Assert.Equal((int)ErrorCode.InvalidOperation, Encryptor.EncryptDecrypt(0, plain, InFolder("out.txt"), "tests", ""));
            Assert.Equal((int)ErrorCode.IntegrityError, Encryptor.EncryptDecrypt(Decrypt, InFolder("altered.txt"), InFolder("out.txt"), "tests", ""));
            // None of the four failing calls may create the destination.
            Assert.False(File.Exists(InFolder("out.txt")));
        }

        [Fact]
        public void DestinationHoldingTheSamePlainTextIsLeftUntouched()
        {
            Encryptor.EncryptDecrypt(Encrypt, Write("plain.txt", "same text"), InFolder("enc.txt"), "tests", "");
            string destination = Write("back.txt", "same text");
            // An old timestamp that survives the decrypt shows the file was not written again.
            var written = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(destination, written);

            Assert.Equal((int)ErrorCode.OK, Encryptor.EncryptDecrypt(Decrypt, InFolder("enc.txt"), destination, "tests", ""));
            Assert.Equal(written, File.GetLastWriteTimeUtc(destination));
        }
    }
}

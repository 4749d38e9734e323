using System;
using System.IO;
using StorageUtils;
using Xunit;

namespace Tests
{
    public class EncryptorTests
    {
        private const long Encrypt = 0xFFFE;
        private const long Decrypt = 1;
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

            Assert.Equal(0, Encryptor.EncryptDecrypt(Encrypt, plain, InFolder("enc.txt"), "tests", ""));
            Assert.DoesNotContain("PIN", File.ReadAllText(InFolder("enc.txt")));
            Write("back.txt", "");
            Assert.Equal(0, Encryptor.EncryptDecrypt(Decrypt, InFolder("enc.txt"), InFolder("back.txt"), "tests", ""));
            Assert.Equal(File.ReadAllText(plain), File.ReadAllText(InFolder("back.txt")));
        }

        [Fact]
        public void EncryptedTextDecryptsToTheOriginal()
        {
            Assert.Equal("UtilsLogging=3", Encryptor.Decrypt(Encryptor.Encrypt("UtilsLogging=3")));
        }

        // tests/StationCfg.ini, beside StorageUtils.dll, sets UtilsLogging=3 under [ DEBUG ].
        [Fact]
        public void LogFileInTheInstallFolderGetsInfoLines()
        {
            string origin = "log test " + Guid.NewGuid();
            Encryptor.EncryptDecrypt(Encrypt, Write("log.txt", "text"), InFolder("log.enc"), origin, "");

            string log = Path.Combine(Path.GetDirectoryName(typeof(Encryptor).Assembly.Location), "ZzzPatUtilsLog.log");
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains(reader.ReadToEnd().Split('\n'), line => line.Contains("Info") && line.Contains(origin));
            }
        }

        [Fact]
        public void BadSourceOrFlagsGiveTheirErrorCodes()
        {
            string plain = Write("plain.txt", "some text");
            Encryptor.EncryptDecrypt(Encrypt, plain, InFolder("enc.txt"), "tests", "");
            char[] altered = File.ReadAllText(InFolder("enc.txt")).ToCharArray();
            altered[0] = altered[0] == 'A' ? 'B' : 'A';
            Write("altered.txt", new string(altered));

            Assert.Equal((int)ErrorCode.SourceFileNotFound, Encryptor.EncryptDecrypt(Decrypt, InFolder("missing.txt"), InFolder("out.txt"), "tests", ""));
            Assert.Equal((int)ErrorCode.FileEmpty, Encryptor.EncryptDecrypt(Encrypt, Write("empty.txt", " \n"), InFolder("out.txt"), "tests", ""));
            Assert.Equal((int)ErrorCode.InvalidOperation, Encryptor.EncryptDecrypt(0, plain, InFolder("out.txt"), "tests", ""));
            Assert.Equal((int)ErrorCode.IntegrityError, Encryptor.EncryptDecrypt(Decrypt, InFolder("altered.txt"), InFolder("out.txt"), "tests", ""));
            Assert.False(File.Exists(InFolder("out.txt")));
        }

        [Fact]
        public void DestinationHoldingTheSamePlainTextIsLeftUntouched()
        {
            Encryptor.EncryptDecrypt(Encrypt, Write("plain.txt", "same text"), InFolder("enc.txt"), "tests", "");
            string destination = Write("back.txt", "same text");
            var written = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(destination, written);

            Assert.Equal(0, Encryptor.EncryptDecrypt(Decrypt, InFolder("enc.txt"), destination, "tests", ""));
            Assert.Equal(written, File.GetLastWriteTimeUtc(destination));
        }
    }
}

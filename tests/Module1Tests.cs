/*
 * Runs Module1's entry points over HTTP against one Dispatcher per test run. The Dispatcher runs
 * on a background thread, listens on a free loopback port and reads a temporary data folder. That
 * folder holds version texts named after their methods, a study under PIN 1234, a file of type FW
 * and a test file. Registrations live in the Dispatcher's memory for the whole run, so tests that
 * register use their own SNs. Downloads go to a fresh folder for each test instance.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DispatcherStub;
using TestFTP;
using WebServicesAdapter;
using Xunit;

namespace Tests
{
    // Calls Module1's entry points as a native caller does, against the dispatcher stand-in started here.
    public unsafe class Module1Tests
    {
        /// <summary>
        /// Static initializers run in textual order, so Data exists before StartDispatcher passes
        /// it on.
        /// </summary>
        private static readonly string Data = MakeDataFolder();
        private static readonly string Server = StartDispatcher();
        /// <summary>
        /// A new folder for each test lets MissingStudyOrFileGivesCommunicationError expect it to
        /// be empty.
        /// </summary>
        private readonly string _downloads = NewFolder();

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private static void Put(string folder, string relativePath, string text)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string MakeDataFolder()
        {
            string data = NewFolder();
            Put(data, "GetDispatcherVersion.txt", "2.4.0");
            Put(data, "GetUpgradeToolVersion.txt", "1.7.2");
            Put(data, "GetWP300FWVersion.txt", "3.0.15");
            Put(data, "GetWP300FWPackageVersion.txt", "3.1.0");
            Put(data, "GetzzzPATVersion.txt", "5.1.0");
            Put(data, "studies/1234/study.dat", "study of 1234");
            Put(data, "files/FW/firmware.bin", "firmware");
            Put(data, "test/test.txt", "test download");
            return data;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string StartDispatcher()
        {
            string server = "http://127.0.0.1:" + FreePort() + "/";
            // Dispatcher's constructor starts listening before the thread runs. IsBackground keeps
            // Serve's endless loop from holding the test process open.
            new Thread(new Dispatcher(server, Data).Serve) { IsBackground = true }.Start();
            return server;
        }

        // A string as a native caller hands it over: ANSI, NUL-ended.
        private static sbyte* Ansi(string text)
        {
            return (sbyte*)Marshal.StringToHGlobalAnsi(text);
        }

        private static int Register(string server, string pin, string sn, int retries)
        {
            // Only server, PIN, SN and retries vary between calls; the other registration fields
            // are fixed.
            return Module1.SendPatientRegistration(Ansi(server), Ansi("a@b.c"), Ansi(sn), Ansi(pin), retries, Ansi("box"), Ansi("pin"), Ansi("EU"), Ansi("tests"), Ansi("1.0"), Ansi("CC"));
        }

        // The version text a lookup copies into a buffer of the given length.
        private delegate int VersionLookup(sbyte* server, sbyte* buffer, int length, sbyte* client, sbyte* clientVersion);

        private static string Version(VersionLookup lookup)
        {
            // 32 bytes fit every version text here. new string(b) reads up to the NUL that
            // AskVersion writes.
            var buffer = new sbyte[32];
            fixed (sbyte* b = buffer)
            {
                Assert.Equal(0, lookup(Ansi(Server), b, buffer.Length, Ansi("tests"), Ansi("1.0")));
                return new string(b);
            }
        }

        private string Downloaded(string name)
        {
            return File.ReadAllText(Path.Combine(_downloads, name));
        }

        [Fact]
        public void RegistrationIsAccepted()
        {
            Assert.Equal(0, Register(Server, "5555", "SN-R", 0));
        }

        [Fact]
        public void StudyUploadIsReportedPerPin()
        {
            // studies/1234 holds a file, so PIN 1234 gives 1. PIN 999 has no folder, so it gives
            // 0.
            Assert.Equal(1, Module1.IsPatientStudyUploaded(Ansi(Server), Ansi("1234"), Ansi("SN-S"), Ansi("tests"), Ansi("1.0")));
            Assert.Equal(0, Module1.IsPatientStudyUploaded(Ansi(Server), Ansi("999"), Ansi("SN-S"), Ansi("tests"), Ansi("1.0")));
        }

        [Fact]
        public void PatientStudyLandsInTheFolder()
        {
            // CheckProxyLoad 0 goes direct. The saved name "study.dat" comes from the
            // Content-Disposition header.
            Assert.Equal(0, Module1.DownloadPatientStudy(Ansi(Server), Ansi("1234"), Ansi("SN-S"), Ansi(_downloads), Ansi("tests"), Ansi("1.0"), 0));
            Assert.Equal("study of 1234", Downloaded("study.dat"));
        }

        [Fact]
        public void FileOfTypeLandsInTheFolder()
        {
            Assert.Equal(0, Module1.DownloadFile(Ansi(Server), Ansi("FW"), Ansi(_downloads), Ansi("tests"), Ansi("1.0")));
            Assert.Equal("firmware", Downloaded("firmware.bin"));
        }

        [Fact]
        public void TestDownloadLandsInTheFolder()
        {
            Assert.Equal(0, Module1.TestDownloadFile(Ansi(Server.Substring("http://".Length).TrimEnd('/')), Ansi(_downloads), 1));
            Assert.Equal("test download", Downloaded("test.txt"));
        }

        [Fact]
        public void VersionLookupsGiveTheServiceText()
        {
            Assert.Equal("2.4.0", Version((server, buffer, length, client, clientVersion) => Module1.GetDispatcherVersion(server, buffer, length)));
            Assert.Equal("1.7.2", Version(Module1.GetUpgradeToolVersion));
            Assert.Equal("3.0.15", Version(Module1.GetWP300FWVersion));
            Assert.Equal("3.1.0", Version(Module1.GetWP300FWPackageVersion));
            Assert.Equal("5.1.0", Version(Module1.GetzzzPATVersion));
        }

        [Fact]
        public void DeviceCallsWorkOnlyForARegisteredPin()
        {
            Register(Server, "1234", "SN-D", 0);
            // The registration above makes reset and unregister give 0. Reset then gives 2 because
            // PIN 1234 is no longer on SN-D.
            Assert.Equal(0, Module1.ResetCounter(Ansi(Server), Ansi("1234"), Ansi("SN-D"), Ansi("tests"), Ansi("1.0")));
            Assert.Equal(0, Module1.UnregisterDevice(Ansi(Server), Ansi("1234"), Ansi("SN-D"), Ansi("tests"), Ansi("1.0")));
            Assert.Equal(2, Module1.ResetCounter(Ansi(Server), Ansi("1234"), Ansi("SN-D"), Ansi("tests"), Ansi("1.0")));
            Register(Server, "1234", "SN-D", 0);
            // After registering again, RemoveDevice gives 0. A second RemoveDevice gives 2 because
            // the device is gone, and UnregisterDevice with an unknown PIN also gives 2.
            Assert.Equal(0, Module1.RemoveDevice(Ansi(Server), Ansi("1234"), Ansi("SN-D"), Ansi("tests"), Ansi("1.0")));
            Assert.Equal(2, Module1.RemoveDevice(Ansi(Server), Ansi("1234"), Ansi("SN-D"), Ansi("tests"), Ansi("1.0")));
            Assert.Equal(2, Module1.UnregisterDevice(Ansi(Server), Ansi("999"), Ansi("SN-D"), Ansi("tests"), Ansi("1.0")));
        }

        [Fact]
        public void UnreachableServiceGivesCommunicationError()
        {
            // Nothing listens on the released port, so connections are refused and no response
            // comes back.
            string closed = "http://127.0.0.1:" + FreePort() + "/";
            var buffer = new sbyte[32];
            fixed (sbyte* b = buffer)
            {
                // Retries 2 makes three refused attempts before CommunicationError.
                Assert.Equal(WebServicesAdapterNet.CommunicationError, Register(closed, "1234", "SN-U", 2));
                Assert.Equal(WebServicesAdapterNet.CommunicationError, Module1.GetDispatcherVersion(Ansi(closed), b, buffer.Length));
                Assert.Equal(WebServicesAdapterNet.CommunicationError, Module1.DownloadFile(Ansi(closed), Ansi("FW"), Ansi(_downloads), Ansi("tests"), Ansi("1.0")));
            }
        }

        [Fact]
        public void BufferTooSmallIsLeftUntouched()
        {
            var buffer = new sbyte[5];
            fixed (sbyte* b = buffer)
            {
                // "2.4.0" needs 6 bytes with its NUL, one more than the buffer has.
                Assert.Equal(WebServicesAdapterNet.BufferTooSmall, Module1.GetDispatcherVersion(Ansi(Server), b, buffer.Length));
            }
            // All zeros shows that nothing was written.
            Assert.Equal(new sbyte[5], buffer);
        }

        [Fact]
        public void MissingStudyOrFileGivesCommunicationError()
        {
            // The Dispatcher answers 404 when there is nothing to send, so WebClient throws and
            // Download returns CommunicationError.
            Assert.Equal(WebServicesAdapterNet.CommunicationError, Module1.DownloadPatientStudy(Ansi(Server), Ansi("999"), Ansi("SN-S"), Ansi(_downloads), Ansi("tests"), Ansi("1.0"), 0));
            Assert.Equal(WebServicesAdapterNet.CommunicationError, Module1.DownloadFile(Ansi(Server), Ansi("none"), Ansi(_downloads), Ansi("tests"), Ansi("1.0")));
            // Neither failed download may leave a file behind.
            Assert.Empty(Directory.GetFiles(_downloads));
        }
    }
}

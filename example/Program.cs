/*
 * Acts as a console native caller for one entry point per run. The command word picks a line of
 * Usages, which also fixes how many arguments are allowed. Arguments are turned into ANSI pointers
 * by A and handed to a Module1 or Encryptor entry point. The result code is printed, and for
 * version commands the buffer's text up to its first NUL follows. The exit code is 1 only for a
 * usage error, and 0 otherwise, whatever the result code.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using StorageUtils;
using TestFTP;

namespace Example
{
    /// <summary>
    /// Plays a native caller's part: each command calls one entry point with the arguments given and prints
    /// the result code it returns; for a version buffer the user gives its length, and its text follows.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Each line doubles as the parser's rule. The first word is the command and the word count
        /// is the most arguments allowed, command included. Bracketed words are optional. A third
        /// word ending in "Len&gt;" marks a version buffer whose size is the third argument.
        /// </summary>
        private static readonly string[] Usages =
        {
            "EncryptDecrypt <flags> <source> <destination> [origin] [options]",
            "SendPatientRegistration <URLServer> <Email> <SN> <Pin> <Retries> <ErrorHandlerType> <PinType> <Region> <Client> <ClientVersion> <CompanyCode>",
            "DownloadPatientStudy <URLServer> <PIN> <SN> <DestinationFolder> <Client> <ClientVersion> <CheckProxyLoad>",
            "IsPatientStudyUploaded <URLServer> <PIN> <SN> <Client> <ClientVersion>",
            "TestDownloadFile <Host> <DestinationFolder> <CheckProxyLoad>",
            "RemoveDevice <URLServer> <PIN> <SN> <Client> <ClientVersion>",
            "ResetCounter <URLServer> <PIN> <SN> <Client> <ClientVersion>",
            "UnregisterDevice <URLServer> <PIN> <SN> <Client> <ClientVersion>",
            "GetDispatcherVersion <URLServer> <DispatcherVersionLen>",
            "GetUpgradeToolVersion <URLServer> <UpgradeToolVersionLen> <Client> <ClientVersion>",
            "GetWP300FWVersion <URLServer> <FWVersionLen> <Client> <ClientVersion>",
            "GetWP300FWPackageVersion <URLServer> <FWPackageVersionLen> <Client> <ClientVersion>",
            "DownloadFile <URLServer> <FileType> <DestinationFolder> <Client> <ClientVersion>",
            "GetzzzPATVersion <URLServer> <zzzPATVersionLen> <Client> <ClientVersion>",
        };

        private static unsafe int Main(string[] args)
        {
            // usage is null for no arguments or an unknown command. EncryptDecrypt's line has 6
            // words, 4 of them unbracketed, so 4 to 6 arguments pass.
            string[] usage = Usages.Select(u => u.Split(' ')).FirstOrDefault(u => args.Length > 0 && u[0] == args[0]);
            if (usage == null || args.Length > usage.Length || args.Length < usage.Count(w => !w.StartsWith("[")))
            {
                Console.WriteLine("usage: Example.exe <command> <arguments>, one of:");
                Console.WriteLine(string.Join(Environment.NewLine, Usages));
                return 1;
            }

            // usage[2] is the word after URLServer, such as "<DispatcherVersionLen>". For commands
            // without it, the buffer stays empty.
            bool hasBuffer = usage.Length > 2 && usage[2].EndsWith("Len>");
            // The buffer is zeroed, so a call that writes nothing prints an empty line.
            byte[] buffer = new byte[hasBuffer ? int.Parse(args[2]) : 0];
            int result = 0;
            // fixed keeps the buffer from moving while the entry point writes through b. On the
            // empty array, b is null and no call uses it.
            fixed (byte* bytes = buffer)
            {
                sbyte* b = (sbyte*)bytes;
                switch (args[0])
                {
                    case "EncryptDecrypt":
                        // ElementAtOrDefault gives null for an omitted origin or options.
                        result = Encryptor.EncryptDecrypt(long.Parse(args[1]), args[2], args[3], args.ElementAtOrDefault(4), args.ElementAtOrDefault(5));
                        break;
                    case "SendPatientRegistration":
                        result = Module1.SendPatientRegistration(A(args[1]), A(args[2]), A(args[3]), A(args[4]), int.Parse(args[5]), A(args[6]), A(args[7]), A(args[8]), A(args[9]), A(args[10]), A(args[11]));
                        break;
                    case "DownloadPatientStudy":
                        result = Module1.DownloadPatientStudy(A(args[1]), A(args[2]), A(args[3]), A(args[4]), A(args[5]), A(args[6]), int.Parse(args[7]));
                        break;
                    case "IsPatientStudyUploaded":
                        result = Module1.IsPatientStudyUploaded(A(args[1]), A(args[2]), A(args[3]), A(args[4]), A(args[5]));
                        break;
                    case "TestDownloadFile":
                        result = Module1.TestDownloadFile(A(args[1]), A(args[2]), int.Parse(args[3]));
                        break;
                    case "RemoveDevice":
                        result = Module1.RemoveDevice(A(args[1]), A(args[2]), A(args[3]), A(args[4]), A(args[5]));
                        break;
                    case "ResetCounter":
                        result = Module1.ResetCounter(A(args[1]), A(args[2]), A(args[3]), A(args[4]), A(args[5]));
                        break;
                    case "UnregisterDevice":
                        result = Module1.UnregisterDevice(A(args[1]), A(args[2]), A(args[3]), A(args[4]), A(args[5]));
                        break;
                    case "GetDispatcherVersion":
                        // buffer.Length is the length the user gave in args[2].
                        result = Module1.GetDispatcherVersion(A(args[1]), b, buffer.Length);
                        break;
                    case "GetUpgradeToolVersion":
                        // args[2] was the buffer length, so Client and ClientVersion are the
                        // fourth and fifth arguments.
                        result = Module1.GetUpgradeToolVersion(A(args[1]), b, buffer.Length, A(args[3]), A(args[4]));
                        break;
                    case "GetWP300FWVersion":
                        result = Module1.GetWP300FWVersion(A(args[1]), b, buffer.Length, A(args[3]), A(args[4]));
                        break;
                    case "GetWP300FWPackageVersion":
                        result = Module1.GetWP300FWPackageVersion(A(args[1]), b, buffer.Length, A(args[3]), A(args[4]));
                        break;
                    case "DownloadFile":
                        result = Module1.DownloadFile(A(args[1]), A(args[2]), A(args[3]), A(args[4]), A(args[5]));
                        break;
                    case "GetzzzPATVersion":
                        result = Module1.GetzzzPATVersion(A(args[1]), b, buffer.Length, A(args[3]), A(args[4]));
                        break;
                }
            }
            Console.WriteLine(result);
            if (hasBuffer)
            {
                // Reading stops at the first NUL, which AskVersion writes after the text.
                // Encoding.Default matches the ANSI bytes it copied.
                Console.WriteLine(Encoding.Default.GetString(buffer.TakeWhile(c => c != 0).ToArray()));
            }
            // A failed call still exits 0; only the printed code shows the failure.
            return 0;
        }

        // The text as a native caller hands it over: ANSI, NUL-ended (freed when the process ends).
        private static unsafe sbyte* A(string text)
        {
            return (sbyte*)Marshal.StringToHGlobalAnsi(text);
        }
    }
}

/*
 * Turns each native entry point's ANSI string pointers into managed strings and sends one HTTP GET
 * to the dispatcher, whose address Address builds from the server, the method name and name=value
 * pairs. Calls that answer a number go through AskNumber, version calls through AskVersion, which
 * copies the answer into the caller's buffer, and downloads through Download, which saves the body
 * into a folder. The class keeps no state between calls: AskText and Download each make their own
 * WebClient. Every failure is reported as CommunicationError (-1), or as BufferTooSmall (-2) when
 * a version does not fit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;

namespace WebServicesAdapter
{
    /// <summary>
    /// Talks to the dispatcher web service for Module1's entry points: one HTTP GET a call,
    /// {URLServer}/{method}?{name}={value}&amp;..., whose text answer becomes the caller's result code.
    /// </summary>
    public class WebServicesAdapterNet
    {
        /// <summary>
        /// Returned for every exception on the way: an unreachable server, an HTTP error status, an
        /// answer that is not an integer, a missing Content-Disposition header or a failed file
        /// write.
        /// </summary>
        public const int CommunicationError = -1;
        /// <summary>
        /// Returned only by the version calls, when the answer's bytes plus the closing NUL need
        /// more than the caller's length.
        /// </summary>
        public const int BufferTooSmall = -2;

        #region Registration and devices

        public unsafe int SendPatientRegistration(sbyte* URLServer, sbyte* Email, sbyte* SN, sbyte* Pin, int Retries, sbyte* ErrorHandlerType, sbyte* PinType, sbyte* Region, sbyte* Client, sbyte* ClientVersion, sbyte* CompanyCode)
        {
            // Query names come from nameof, so renaming a parameter changes the name the service
            // receives. Note that this call sends "Pin", while the device calls send "PIN". Only
            // this entry point passes a retry count on to AskNumber.
            return AskNumber(Retries, new string(URLServer), "SendPatientRegistration",
                nameof(Email), new string(Email), nameof(SN), new string(SN), nameof(Pin), new string(Pin),
                nameof(ErrorHandlerType), new string(ErrorHandlerType), nameof(PinType), new string(PinType),
                nameof(Region), new string(Region), nameof(Client), new string(Client),
                nameof(ClientVersion), new string(ClientVersion), nameof(CompanyCode), new string(CompanyCode));
        }

        public unsafe int IsPatientStudyUploaded(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            // AskDevice passes 0 retries, so each of the four device calls makes a single attempt.
            return AskDevice("IsPatientStudyUploaded", URLServer, PIN, SN, Client, ClientVersion);
        }

        public unsafe int RemoveDevice(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return AskDevice("RemoveDevice", URLServer, PIN, SN, Client, ClientVersion);
        }

        public unsafe int ResetCounter(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return AskDevice("ResetCounter", URLServer, PIN, SN, Client, ClientVersion);
        }

        public unsafe int UnregisterDevice(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return AskDevice("UnregisterDevice", URLServer, PIN, SN, Client, ClientVersion);
        }

        #endregion

        #region Versions

        public unsafe int GetDispatcherVersion(sbyte* URLServer, sbyte* DispatcherVersion, int DispatcherVersionLen)
        {
            // No name=value pairs are sent here, so the address ends at the method name with no
            // '?'.
            return AskVersion(new string(URLServer), "GetDispatcherVersion", DispatcherVersion, DispatcherVersionLen);
        }

        public unsafe int GetUpgradeToolVersion(sbyte* URLServer, sbyte* UpgradeToolVersion, int UpgradeToolVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return AskVersion(new string(URLServer), "GetUpgradeToolVersion", UpgradeToolVersion, UpgradeToolVersionLen,
                nameof(Client), new string(Client), nameof(ClientVersion), new string(ClientVersion));
        }

        public unsafe int GetWP300FWVersion(sbyte* URLServer, sbyte* FWVersion, int FWVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return AskVersion(new string(URLServer), "GetWP300FWVersion", FWVersion, FWVersionLen,
                nameof(Client), new string(Client), nameof(ClientVersion), new string(ClientVersion));
        }

        public unsafe int GetWP300FWPackageVersion(sbyte* URLServer, sbyte* FWPackageVersion, int FWPackageVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return AskVersion(new string(URLServer), "GetWP300FWPackageVersion", FWPackageVersion, FWPackageVersionLen,
                nameof(Client), new string(Client), nameof(ClientVersion), new string(ClientVersion));
        }

        public unsafe int GetzzzPATVersion(sbyte* URLServer, sbyte* zzzPATVersion, int zzzPATVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return AskVersion(new string(URLServer), "GetzzzPATVersion", zzzPATVersion, zzzPATVersionLen,
                nameof(Client), new string(Client), nameof(ClientVersion), new string(ClientVersion));
        }

        #endregion

        #region Downloads

        public unsafe int DownloadPatientStudy(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* DestinationFolder, sbyte* Client, sbyte* ClientVersion, int CheckProxyLoad)
        {
            // A CheckProxyLoad of zero makes Download bypass any proxy, and any other value keeps
            // WebClient's default proxy. DestinationFolder is used as the save location and is
            // also sent to the service as a query value.
            return Download(new string(URLServer), "DownloadPatientStudy", new string(DestinationFolder), CheckProxyLoad != 0,
                nameof(PIN), new string(PIN), nameof(SN), new string(SN), nameof(DestinationFolder), new string(DestinationFolder),
                nameof(Client), new string(Client), nameof(ClientVersion), new string(ClientVersion));
        }

        public unsafe int DownloadFile(sbyte* URLServer, sbyte* FileType, sbyte* DestinationFolder, sbyte* Client, sbyte* ClientVersion)
        {
            // Unlike the other two downloads, this one always uses the default proxy.
            return Download(new string(URLServer), "DownloadFile", new string(DestinationFolder), true,
                nameof(FileType), new string(FileType), nameof(DestinationFolder), new string(DestinationFolder),
                nameof(Client), new string(Client), nameof(ClientVersion), new string(ClientVersion));
        }

        public unsafe int TestDownloadFile(sbyte* Host, sbyte* DestinationFolder, int CheckProxyLoad)
        {
            return Download("http://" + new string(Host), "TestDownloadFile", new string(DestinationFolder), CheckProxyLoad != 0,
                nameof(DestinationFolder), new string(DestinationFolder));
        }

        #endregion

        #region Requests

        // The address of one call: the server less a trailing /, the method, then the escaped name=value pairs.
        private static string Address(string server, string method, string[] namesAndValues)
        {
            var address = new StringBuilder(server.TrimEnd('/')).Append('/').Append(method);
            // The array alternates name, value, name, value, so the loop steps by 2. The first
            // pair opens with '?' and later pairs with '&'.
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                // Only values are escaped, not names. For example, PIN "12 3" becomes
                // "PIN=12%203".
                address.Append(i == 0 ? '?' : '&').Append(namesAndValues[i]).Append('=')
                    .Append(Uri.EscapeDataString(namesAndValues[i + 1]));
            }
            return address.ToString();
        }

        // The text the service answers.
        private static string AskText(string server, string method, string[] namesAndValues)
        {
            using (var client = new WebClient())
            {
                // DownloadString throws WebException for an unreachable host and for an error
                // status such as 404. The callers turn either into their own error codes.
                return client.DownloadString(Address(server, method, namesAndValues));
            }
        }

        // A call that names a PIN and a device SN, answered by an integer.
        private static unsafe int AskDevice(string method, sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return AskNumber(0, new string(URLServer), method, nameof(PIN), new string(PIN), nameof(SN), new string(SN),
                nameof(Client), new string(Client), nameof(ClientVersion), new string(ClientVersion));
        }

        // The integer the service answers; tries again, up to retries more times, while it can't be reached.
        private static int AskNumber(int retries, string server, string method, params string[] namesAndValues)
        {
            // The loop ends only by returning. Either the parsed number comes back, or
            // CommunicationError once retrying stops.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // int.Parse accepts surrounding whitespace but nothing else, so an answer such
                    // as "OK" throws FormatException and gives CommunicationError. A number the
                    // service sends, even -1, is returned unchanged.
                    return int.Parse(AskText(server, method, namesAndValues));
                }
                catch (WebException e) when (e.Response == null && attempt < retries)
                {
                    // no answer at all: try again
                }
                catch (Exception)
                {
                    return CommunicationError;
                }
            }
        }

        // Copies the version text into the caller's buffer as ANSI with a closing NUL, when it fits.
        private static unsafe int AskVersion(string server, string method, sbyte* buffer, int length, params string[] namesAndValues)
        {
            byte[] version;
            try
            {
                // Encoding.Default is the system ANSI code page, the same encoding the caller's
                // input strings were read with.
                version = Encoding.Default.GetBytes(AskText(server, method, namesAndValues));
            }
            catch (Exception)
            {
                return CommunicationError;
            }
            // The check comes before any write, so on BufferTooSmall or CommunicationError the
            // buffer is left as it was. For example, "2.4.0" is 5 bytes and needs a length of 6 or
            // more. A length of 0 or less always fails, even for an empty answer.
            if (version.Length + 1 > length)
            {
                return BufferTooSmall;
            }
            for (int i = 0; i < version.Length; i++)
            {
                buffer[i] = (sbyte)version[i];
            }
            // Index version.Length is within the buffer because the check above guarantees length
            // is at least version.Length + 1.
            buffer[version.Length] = 0;
            return 0;
        }

        // Saves the answer's body into folder under the name its Content-Disposition header gives.
        private static int Download(string server, string method, string folder, bool useProxy, params string[] namesAndValues)
        {
            try
            {
                using (var client = new WebClient())
                {
                    if (!useProxy)
                    {
                        // A null Proxy makes WebClient connect directly and skip the system proxy.
                        client.Proxy = null;
                    }
                    // An error status such as 404 throws here, before anything is written, so a
                    // failed download leaves the folder unchanged.
                    byte[] body = client.DownloadData(Address(server, method, namesAndValues));
                    // A missing header makes the ContentDisposition constructor throw, which gives
                    // CommunicationError and no file.
                    string fileName = new ContentDisposition(client.ResponseHeaders["Content-Disposition"]).FileName;
                    // Path.GetFileName keeps only the last part of the suggested name, so the file
                    // lands directly in folder. An existing file of that name is overwritten, and
                    // a missing folder throws.
                    File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(fileName)), body);
                }
                return 0;
            }
            catch (Exception)
            {
                return CommunicationError;
            }
        }

        #endregion
    }
}

/*
 * Exposes static entry points that each forward raw byte-string pointers and integers, unchanged
 * and in the same order, to a new WebServicesAdapter.WebServicesAdapterNet instance, and return
 * that instance's int result as is. No method here reads, copies or converts the pointed-to
 * memory. A fresh adapter is built on every call, so no state passes between calls through this
 * class and no call order is required here. Callers must use an unsafe context and keep each
 * pointer valid for the length of the call.
 */
namespace TestFTP
{
    /// <summary>
    /// The class holds no fields, so every method depends only on its arguments and on the adapter
    /// it creates.
    /// </summary>
    internal class Module1
    {
        /// <summary>
        /// Retries is passed through unchecked, so zero or negative values reach the adapter as
        /// given.
        /// </summary>
        internal static unsafe int SendPatientRegistration(sbyte* URLServer, sbyte* Email, sbyte* SN, sbyte* Pin, int Retries, sbyte* ErrorHandlerType, sbyte* PinType, sbyte* Region, sbyte* Client, sbyte* ClientVersion, sbyte* CompanyCode)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().SendPatientRegistration(URLServer, Email, SN, Pin, Retries, ErrorHandlerType, PinType, Region, Client, ClientVersion, CompanyCode);
        }

        /// <summary>
        /// CheckProxyLoad is an int flag forwarded untouched, and any interpretation of it happens
        /// in the adapter.
        /// </summary>
        internal static unsafe int DownloadPatientStudy(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* DestinationFolder, sbyte* Client, sbyte* ClientVersion, int CheckProxyLoad)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().DownloadPatientStudy(URLServer, PIN, SN, DestinationFolder, Client, ClientVersion, CheckProxyLoad);
        }

        internal static unsafe int IsPatientStudyUploaded(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().IsPatientStudyUploaded(URLServer, PIN, SN, Client, ClientVersion);
        }

        /// <summary>
        /// Unlike the other download methods, this one takes a Host pointer and no Client or
        /// ClientVersion.
        /// </summary>
        internal static unsafe int TestDownloadFile(sbyte* Host, sbyte* DestinationFolder, int CheckProxyLoad)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().TestDownloadFile(Host, DestinationFolder, CheckProxyLoad);
        }

        internal static unsafe int RemoveDevice(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().RemoveDevice(URLServer, PIN, SN, Client, ClientVersion);
        }

        internal static unsafe int ResetCounter(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().ResetCounter(URLServer, PIN, SN, Client, ClientVersion);
        }

        internal static unsafe int UnregisterDevice(sbyte* URLServer, sbyte* PIN, sbyte* SN, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().UnregisterDevice(URLServer, PIN, SN, Client, ClientVersion);
        }

        /// <summary>
        /// DispatcherVersion and DispatcherVersionLen travel as a pair. The buffer is caller-owned
        /// memory and nothing here checks that the length matches its real size.
        /// </summary>
        internal static unsafe int GetDispatcherVersion(sbyte* URLServer, sbyte* DispatcherVersion, int DispatcherVersionLen)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().GetDispatcherVersion(URLServer, DispatcherVersion, DispatcherVersionLen);
        }

        /// <summary>
        /// This follows the same pointer-plus-length pattern as GetDispatcherVersion, adding Client
        /// and ClientVersion.
        /// </summary>
        internal static unsafe int GetUpgradeToolVersion(sbyte* URLServer, sbyte* UpgradeToolVersion, int UpgradeToolVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().GetUpgradeToolVersion(URLServer, UpgradeToolVersion, UpgradeToolVersionLen, Client, ClientVersion);
        }

        internal static unsafe int GetWP300FWVersion(sbyte* URLServer, sbyte* FWVersion, int FWVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().GetWP300FWVersion(URLServer, FWVersion, FWVersionLen, Client, ClientVersion);
        }

        internal static unsafe int GetWP300FWPackageVersion(sbyte* URLServer, sbyte* FWPackageVersion, int FWPackageVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().GetWP300FWPackageVersion(URLServer, FWPackageVersion, FWPackageVersionLen, Client, ClientVersion);
        }

        /// <summary>
        /// FileType is passed as a raw pointer and its accepted values are not checked here.
        /// </summary>
        internal static unsafe int DownloadFile(sbyte* URLServer, sbyte* FileType, sbyte* DestinationFolder, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().DownloadFile(URLServer, FileType, DestinationFolder, Client, ClientVersion);
        }

        /// <summary>
        /// This uses the same caller-owned buffer-and-length convention as the other version
        /// getters.
        /// </summary>
        internal static unsafe int GetzzzPATVersion(sbyte* URLServer, sbyte* zzzPATVersion, int zzzPATVersionLen, sbyte* Client, sbyte* ClientVersion)
        {
            return new WebServicesAdapter.WebServicesAdapterNet().GetzzzPATVersion(URLServer, zzzPATVersion, zzzPATVersionLen, Client, ClientVersion);
        }
    }
}

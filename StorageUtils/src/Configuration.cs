using System;
using System.Diagnostics; // process
using System.IO;
using System.Reflection; // Assembly
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace StorageUtils
{
    // Handles our little .INI-like config file(s).
    //
    // These files look like:
    //
    // [ GEN ]
    // Key1=Val1
    // Key2=Val2
    // [ FTM ]
    // Key1=Val1
    // Key2=Val2
    // 
    // i.e. sections enclosed in brackets, and name-value pairs below these section declarations.
    // This class implements a simple interface to obtain these values. It uses Windows.PrivateProfile* methods.
    internal class Configuration
    {
        public const string StationCfgFileName = "StationCfg.ini";
        public const string GeneralCfgFileName = "GeneralCfgDEfault.ini";

        // Sections and keys.
        public const string DebugSection = "DEBUG";
        public const string UtilsLoggingKey = "UtilsLogging";

        #region Members

        protected string _installFolder;
        protected string _stationCfgFilePath = "";

        #endregion

        #region Init

        // Windows native methods.
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileInt(
            string Section, string Key, int Default,
            string FilePath);

        public Configuration()
        {
            bool isZzzPatFound;
            _installFolder = GetInstallDirectory(out isZzzPatFound);
            _stationCfgFilePath = Path.Combine(_installFolder, isZzzPatFound ? StationCfgFileName : GeneralCfgFileName);
        }

        public static string GetInstallDirectory(out bool isZzzPatFound)
        {
            isZzzPatFound = false;

            string path;
            if (Process.GetCurrentProcess().ProcessName.Contains("zzzPATAnalyzeReport"))
            {
                path = GetExecutingFolderPath();
            }
            else
            {
                path = GetInstallDirectoryFromRegistry();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    isZzzPatFound = true;
                }
                else
                {
                    path = GetExecutingFolderPath();
                }
            }

            return path;
        }

        public static string GetInstallDirectoryFromRegistry()
        {
            // Attempt to find install location in registry
            string regKeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE";
            if (Is64bitOS())
            {
                regKeyPath += @"\Wow6432Node";
            }
            regKeyPath += @"\Itamar Medical\zzzPat Dradelor Medical Installation\" +
                          "DIRECTORIES";
            object value = Registry.GetValue(regKeyPath, "Install Directory", "");
            if (value != null)
                return value.ToString();
            return null;
        }

        private static string GetExecutingFolderPath()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string path = executingAssembly.Location;
            DirectoryInfo dirInfo = Directory.GetParent(path);
            return dirInfo.FullName;
        }

        private static bool Is64bitOS()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64" ||
                   !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProgramFiles(x86)")) ||
                   !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProgramW6432"));
        }

        #endregion

        #region Get values
        // Returns the logging level from the station config file, or the given default.
        public virtual int GetConfigLoggingValue(int dflt)
        {
            return GetStationConfigKey(DebugSection, UtilsLoggingKey, dflt);
        }

        // Reads an integer value of the given Section/Key from the station config file.
        protected int GetStationConfigKey(string section, string key, int dflt)
        {
            return GetPrivateProfileInt(
                section, key, dflt, _stationCfgFilePath);
        }
        #endregion Get values

        #region Public Properties
        public virtual string InstallFolder { get { return _installFolder; } }

        #endregion
    }
}

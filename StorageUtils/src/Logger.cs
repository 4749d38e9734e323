using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace StorageUtils
{
    /// <summary>
    /// A singleton that handles logging operations to our own text file.
    /// Implements its own concurrency protection to make sure the same log file is not accessed
    /// by several applications at once. Implements a basic little log-rolling, too.
    /// </summary>
    internal class Logger
    {

        private const string LogFileName = "ZzzPatUtilsLog.log";
        const int MaxLogFileLength = 5000000;

        /// <summary>
        /// indication for the severity of an error\ info log\ warning
        /// </summary>
        private enum Severity
        {
            Info = 1,
            Warning = 2,
            Error = 3,
            None = int.MaxValue
        }

        private const int MethodNameMaxLength = 50;
        private const int SeverityMaxLength = 8;

        private static Logger _instance;

        private static Severity _logLevel = Severity.Error;


        // ReSharper disable once InconsistentNaming
        private static Mutex WriteMutex;

        #region Properties

        public static Logger Instance
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_instance == null)
                {
                    _instance = new Logger();
                    try
                    {
                        if (Init())
                        {
                            InitMutex();
                        }
                    }
                    catch (Exception)
                    {
                        _logLevel = Severity.None;
                    }
                }

                return _instance;
            }
        }


        #endregion

        private Logger()
        {
        }

        private static bool Init()
        {
            var configuration = new Configuration();
            string dir = configuration.InstallFolder;
            if (!String.IsNullOrEmpty(dir))
            {
                _logLevel = GetSeverity(configuration.GetConfigLoggingValue(1));
            }
            else
            {
                _logLevel = Severity.None; // no install folder to log in
            }

            if (_logLevel == Severity.None)
            {
                return false; // no need to log. configuration said logging is off
            }
            string fullPathLogFile = Path.Combine(dir, LogFileName);
            var logFileInfo = new FileInfo(fullPathLogFile);
            if (logFileInfo.Exists)
            {
                // Log file size is too big
                if (logFileInfo.Length > MaxLogFileLength)
                {
                    // rename(delete then -> move) the existing log file
                    var fileName1 = Path.GetFileNameWithoutExtension(fullPathLogFile) + "1" + Path.GetExtension(fullPathLogFile);
                    string fullPathLogFile1 = Path.Combine(dir, fileName1);
                    try
                    {
                        if (File.Exists(fullPathLogFile1))
                        {
                            File.Delete(fullPathLogFile1);
                        }
                        File.Move(fullPathLogFile, fullPathLogFile1);
                    }
                    catch (Exception)
                    {
                        //just ignoring
                    }
                }
            }

            // +++ Add a listener to our textWriterTrace listeners.
            StorageUtilsTextWriterTraceListener textWriter = new StorageUtilsTextWriterTraceListener(new FileStream(fullPathLogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            Trace.Listeners.Add(textWriter);
            Trace.AutoFlush = true;

            return true;
        }

        private static void InitMutex()
        {
            // +++ Create a unique write-through mutex for enforcing inter-process access restrictions.
            Assembly thisAssem = Assembly.GetExecutingAssembly();
            string mutexID = "Global\\" + thisAssem.GetType().GUID.ToString();
            WriteMutex = new Mutex(false, mutexID);
        }

        #region Type-Specific Static Logging Methods
        public static void Info(string origin, string message, params object[] args)
        {
            Instance.Log(origin, string.Format(message, args), Severity.Info);
        }

        public static void Warning(string origin, string message, params object[] args)
        {
            Instance.Log(origin, string.Format(message, args), Severity.Warning);
        }

        public static void Error(string origin, string message, params object[] args)
        {
            Instance.Log(origin, string.Format(message, args), Severity.Error);
        }

        public static void Error(Exception ex, string message, params object[] args)
        {
            string fullErrorMessage = string.Empty;

            if (ex == null)
            {
                fullErrorMessage = string.Format(message, args);
            }
            else
            {
                fullErrorMessage = string.IsNullOrEmpty(message) ? "" : String.Format(message, args) + ": ";
                fullErrorMessage += ex.ToString();
            }


            Instance.Log(fullErrorMessage, Severity.Error);
        }
        #endregion

        #region Logging Method
        private void Log(string message, Severity severity)
        {
            if (severity < _logLevel)
            {
                return; // doesn't qualify as severe enough to log; don't even bother
            }

            // format the event with the timestamp and severity
            string fullMessage = String.Format("{0}  {1}  {2}  {3}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                severity.ToString().PadRight(SeverityMaxLength),
                GetCaller(0).PadRight(MethodNameMaxLength),
                message);

            // Using globally unique mutex here..
            if (WriteMutex.WaitOne(10000))
            {
                try
                {
                    Trace.WriteLine(fullMessage, Globals.CurrentAssemblyName);
                }
                finally
                {
                    // make sure we'll release the mutex no matter what
                    WriteMutex.ReleaseMutex();
                }
            }
        }

        private void Log(string origin, string message, Severity severity)
        {
            if (severity < _logLevel)
            {
                return; // doesn't qualify as severe enough to log; don't even bother
            }

            // format the event with the timestamp and severity
            string fullMessage = String.Format("{0}  {1}  {2}  {3}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                severity.ToString().PadRight(SeverityMaxLength),
                origin.PadRight(MethodNameMaxLength),
                message);

            // Using globally unique mutex here..
            if (WriteMutex.WaitOne(10000))
            {
                try
                {
                    Trace.WriteLine(fullMessage, Globals.CurrentAssemblyName);
                }
                finally
                {
                    // make sure we'll release the mutex no matter what
                    WriteMutex.ReleaseMutex();
                }
            }
        }

        private static string GetCaller(int framesToSkip = 0)
        {
            var caller = string.Empty;
            int skipped = 1;    // initialize at 1 to remove current method-stack frame
            while (true)
            {
                StackFrame stackFrame = new StackFrame(skipped++);
                MethodBase method = stackFrame.GetMethod();
                if (method == null) { break; }
                Type declaringType = method.DeclaringType;
                if (declaringType == null) { break; }

                caller = String.Format("{0}.{1}", declaringType.FullName, method.Name);
                Type thisType = MethodBase.GetCurrentMethod().DeclaringType;
                if (declaringType != thisType)
                {
                    if ((framesToSkip = framesToSkip - 1) < 0) { break; }
                }
            }

            return caller;
        }
        #endregion
        private static Severity GetSeverity(int logLevel)
        {
            switch (logLevel)
            {
                case 1:
                    {
                        return Severity.Error;
                    } /* case */

                case 2:
                    {
                        return Severity.Warning;
                    } /* case */

                case 3:
                    {
                        return Severity.Info;
                    } /* case */

                default:
                    {
                        return Severity.None;
                    } /* default */
            } /* switch */
        }
    }
}

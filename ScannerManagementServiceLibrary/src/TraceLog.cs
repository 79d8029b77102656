/*
 * Appends timestamped, thread-tagged lines to a UTF-8 file in a fixed folder under the
 * machine-wide application data directory, through one shared instance. Nothing is written until
 * EnableTrace sets the file name and turns tracing on. DisableTrace turns it off and clears the
 * path. Each write opens, appends and closes the file while holding one lock object.
 */
using System;
using System.Text;

using System.IO;
using System.Diagnostics;

namespace ScannerManagementServiceLibrary
{
    public class TraceLog
    {
        private static TraceLog _instance = null;
        private bool _isTrace = false;
        private object syncLog = new object();
        private string _logFilePath = string.Empty;

        private TraceLog()
        {
            _isTrace = false;
        }

        public static TraceLog Instance
        {
            get
            {
                // Built on first access; later calls return the same object.
                if (_instance == null)
                {
                    _instance = new TraceLog();
                }
                return _instance;
            }
        }

        public bool IsTrace
        {
            get { return _isTrace; }
        }

        public string LogFilePath
        {
            get { return _logFilePath; }
        }

        protected string LogFolder
        {
            get
            {
                //  %PROGRAMDATA% (NOT %ProgramData%)
                //  CSIDL_COMMON_APPDATA (35)
                string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Adds a separator only when missing, so the subfolder is never joined with a
                // doubled backslash.
                if (!logFolder.EndsWith(@"\"))
                {
                    logFolder += @"\";
                }
                logFolder += @"Selnevel Electronics\SMS\SMSLog\";
                return logFolder;
            }
        }

        public bool ErrorLog(string msg)
        {
            return WriteLog("!!!ERROR!!!" + msg);
        }

        public bool WriteLog(string msg)
        {
            if (!IsTrace)
            {
                return false;
            }


            // The finally block releases the lock even when opening or writing the file throws;
            // the exception still reaches the caller.
            System.Threading.Monitor.Enter(syncLog);
            try
            {
                using (StreamWriter sw = new StreamWriter(LogFilePath, true, Encoding.UTF8))
                {
                    DateTime dt = DateTime.Now;
                    // Local time, with the year padded to four digits and the milliseconds to
                    // three.
                    sw.Write(string.Format("{0:D4}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}.{6:D3} ", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond));
                    // The managed thread id is shown as eight hex digits, so id 10 prints as
                    // [0000000A].
                    sw.Write("[" + string.Format("{0:X8}", System.Threading.Thread.CurrentThread.ManagedThreadId) + "] ");
                    sw.WriteLine(msg);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(syncLog);
            }

            return true;
        }

        public bool EnableTrace(string logfilepath)
        {
            // The name is appended to the folder as given, so "a.log" lands directly in SMSLog.
            _logFilePath = LogFolder + logfilepath;
            _isTrace = true;
            return true;
        }
        public bool DisableTrace()
        {
            _isTrace = false;
            _logFilePath = string.Empty;
            return true;
        }

        public void Error(Exception e)
        {
            // Returning early skips building the detail strings while tracing is off.
            if (!IsTrace)
            {
                return;
            }
            Type type = e.GetType();

            WriteLog(string.Format("Exception occured!"));
            WriteLog(string.Format("    Exception   : {0}", type.ToString()));
            WriteLog(string.Format("    Massage     : {0}", e.Message));
            WriteLog(string.Format("    Source      : {0}", e.Source));
            WriteLog(string.Format("    TargetSite  : {0}", e.TargetSite.Name));
            WriteLog(string.Format("    StackTrace  : {0}", e.StackTrace));
        }
    }
}

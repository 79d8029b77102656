/*
 * Manages one maintenance log archive and the service's logging level. CreateLogFile saves a new
 * timestamp ID with status CORECTTING to an XML info file in DataFolder and then starts a
 * background thread. That thread copies service files into the driver log folder, asks an external
 * connector process for scanner logs, passes the archive path to RalroVanOutputAllInformationS,
 * and saves DONE or FAIELD. GetLogInformation, ReadLogFile and DeleteLogFile read the same info
 * file to find the archive by its ID, and the last two refuse to act while it says CORECTTING. The
 * caller's thread and the worker thread share no state except that info file on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
namespace ScannerManagementServiceLibrary
{
    class LogServiceWorker
    {
        /// <summary>
        /// The wrapper is created once per worker and used for all error and debug logging. Its
        /// info handle is taken in the constructor and released in the finalizer.
        /// </summary>
        RalroVanLog m_LogInfo;
        /// <summary>
        /// Holds the last thread started by CreateLogFile, so the next call can join it before it
        /// makes a new one.
        /// </summary>
        private Thread LogCreateThread;
        public RalroVanLog RalroVanLog
        {
            get { return m_LogInfo; }
        }
        /// <summary>
        /// 内部データフォルダパスを取得
        /// </summary>
        protected string DataFolder
        {
            get
            {
                // Built from CommonApplicationData, so every user on the machine shares it. The
                // trailing separator lets DataInfoPath and CreateLogFilePath append a bare file
                // name.
                string DataFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                if (!DataFolderPath.EndsWith("\\"))
                {
                    DataFolderPath += "\\";
                }
                DataFolderPath += "Selnevel Electronics\\SMS\\Maintenance\\";
                return DataFolderPath;
            }
        }

        /// <summary>
        /// 内部データ情報パスを取得
        /// </summary>
        protected string DataInfoPath
        {
            get
            {
                return DataFolder + "LogFileInfo.xml";
            }
        }

        /// <summary>
        /// データ格納フォルダ生成
        /// </summary>
        protected void CreateDataFolder()
        {
            // Called by CreateLogFile before the first info file is saved.
            // Directory.CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(DataFolder))
            {
                Directory.CreateDirectory(DataFolder);
            }
        }

        public LogServiceWorker()
        {
            m_LogInfo = new RalroVanLog();
            // Marshal.GetHINSTANCE turns the first module of this library into the instance handle
            // that CreateInfoHandle takes.
            Module TargetModule = Assembly.GetExecutingAssembly().GetModules()[0];
            m_LogInfo.CreateInfoHandle(Marshal.GetHINSTANCE(TargetModule));
            m_LogInfo.SetThreadName("SMS");
        }

        /// <summary>
        /// The handle is released only when the garbage collector finalizes this object, not at a
        /// fixed point in the service's shutdown.
        /// </summary>
        ~LogServiceWorker()
        {
            m_LogInfo.ReleaseInfoHandle();
        }

        /// <summary>
        /// Builds the name, size, creation time and status of the current archive. When there is no
        /// info file or no archive, the fields are blanked and WAITE is returned instead of
        /// throwing.
        /// </summary>
        public LogInformation GetLogInformation()
        {
            LogInformation Information = new LogInformation();
            try
            {
                // The log level is reported even when no archive exists.
                Information.LogType = (long)GetLogType();
                if (!File.Exists(DataInfoPath))
                {
                    Information.FileName = "";
                    Information.Size = 0;
                    Information.TimeCreated = "";
                    Information.Status = (long)LOGSTATUS.WAITE;
                    return Information;
                }
                LogFileInfo Info = LoadInfoFile(DataInfoPath);
                string LogFilePath = CreateLogFilePath(Info.FileID);
                // If the archive named by the info file is absent, for instance before the worker
                // has written it, WAITE is reported whatever status is saved.
                if (File.Exists(LogFilePath))
                {
                    FileInfo file = new FileInfo(LogFilePath);
                    Information.FileName = file.Name;
                    Information.Size = file.Length;
                    // "O" gives a round-trip ISO 8601 timestamp, for example
                    // 2024-01-02T03:04:05.0000000+09:00.
                    Information.TimeCreated = file.CreationTime.ToString("O");
                    // Here the saved status, whether DONE, FAIELD or CORECTTING, is passed through
                    // unchanged.
                    Information.Status = Info.Status;
                }
                else
                {
                    Information.FileName = "";
                    Information.Size = 0;
                    Information.TimeCreated = "";
                    Information.Status = (long)LOGSTATUS.WAITE;
                }
                return Information;
            }
            catch (Exception e)
            {
                //Write Report Log 
                m_LogInfo.WriteLog(String.Format("[SMSLIB] GetLogInformation Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }
        }

        /// <summary>
        /// Reads the mode from logsetting.ini in the folder that RalroVanGetLogPath reports.
        /// STANDARD maps to MIN and DETAILED to FULL, and any other stored number gives UNKNOWN.
        /// </summary>
        public LOGTYPE GetLogType()
        {
            LOGTYPE ReturnValue = LOGTYPE.UNKNOWN;
            try
            {
                byte[] szFilePath = new byte[1024];
                // The code treats pathCnt as the number of bytes written including a trailing
                // terminator. Encoding.Default decodes them with the system's default code page.
                int pathCnt = m_LogInfo.RalroVanGetLogPath(szFilePath, szFilePath.Length);
                // pathCnt - 1 removes the trailing NUL. If pathCnt is 0, the length becomes -1 and
                // GetString throws.
                string logSettingFilePath = System.Text.Encoding.Default.GetString(szFilePath, 0, pathCnt - 1);

                // The reported folder is used without a trailing separator, so one is added before
                // the file name.
                logSettingFilePath = logSettingFilePath + "\\logsetting.ini";
                // A missing key reads as the standard mode.
                RALROVAN_LOGMODE logMode = (RALROVAN_LOGMODE)inifile_RW.GetPrivateProfileInt("Log", "Mode", (int)RALROVAN_LOGMODE.RALROVANLOGMODE_STANDARD, logSettingFilePath);
                switch (logMode)
                {
                    case RALROVAN_LOGMODE.RALROVANLOGMODE_STANDARD:
                        ReturnValue = LOGTYPE.MIN;
                        break;
                    case RALROVAN_LOGMODE.RALROVANLOGMODE_DETAILED:
                        ReturnValue = LOGTYPE.FULL;
                        break;
                    default:
                        ReturnValue = LOGTYPE.UNKNOWN;
                        break;
                }
                return ReturnValue;
            }
            catch (Exception e)
            {
                //Write Report Log 
                m_LogInfo.WriteLog(String.Format("[SMSLIB] GetLogType Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }

        }

        /// <summary>
        /// Maps FULL to DETAILED and MIN to STANDARD and writes the mode, returning 0. Casting a
        /// long to LOGTYPE never fails, so any other number reaches the default branch.
        /// </summary>
        public long SetLogType(long type)
        {
            try
            {
                long result = 0;
                RALROVAN_LOGMODE LogParam = RALROVAN_LOGMODE.RALROVANLOGMODE_STANDARD;
                switch ((LOGTYPE)type)
                {
                    case LOGTYPE.FULL:
                        LogParam = RALROVAN_LOGMODE.RALROVANLOGMODE_DETAILED;
                        break;
                    case LOGTYPE.MIN:
                        LogParam = RALROVAN_LOGMODE.RALROVANLOGMODE_STANDARD;
                        break;
                    default:
                        // 2 is returned for an unrecognized type, and no mode is written.
                        return 2;
                }
                // A new wrapper is created here, while SetLogMode is a static native call that
                // needs no handle.
                RalroVanLog log = new RalroVanLog();
                log.SetLogMode((int)LogParam);
                return result;
            }
            catch (Exception e)
            {
                //Write Report Log 
                m_LogInfo.WriteLog(String.Format("[SMSLIB] SetLogType Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }
        }

        /// <summary>
        /// Returns a byte range of the current archive as an in-memory copy, where Length 0 means
        /// up to end of file. It throws FileNotFoundException without an info file or archive,
        /// UnauthorizedAccessException during a build, and InvalidDataException for a range past
        /// the end.
        /// </summary>
        public MemoryStream ReadLogFile(long StartPos, long Length)
        {
            try
            {
                if (!File.Exists(DataInfoPath))
                {
                    throw new FileNotFoundException();
                }
                LogFileInfo Info = LoadInfoFile(DataInfoPath);
                // Status 1 means an archive is still being built; reading it now would return a
                // partial file.
                if (Info.Status == (long)LOGSTATUS.CORECTTING)
                {
                    throw new UnauthorizedAccessException();
                }

                string LogPath = CreateLogFilePath(Info.FileID);
                if (!File.Exists(LogPath))
                {
                    throw new FileNotFoundException();
                }
                FileInfo logInfo = new FileInfo(LogPath);
                // The range must end within the file, so the read never runs past end of file.
                if (StartPos > logInfo.Length || StartPos + Length > logInfo.Length)
                {
                    // Example: a 1000-byte file with StartPos 900 and Length 200 gives 1100 >
                    // 1000, so the range is rejected.
                    throw new InvalidDataException();
                }

                using (FileStream fileStream = new FileStream(LogPath, FileMode.Open))
                {
                    // The cast to int truncates files of 2 GB or more.
                    long FileSize = (int)fileStream.Length;
                    long TargetSize = Length;
                    if (TargetSize == 0)
                    {
                        // Example: a 1000-byte file with StartPos 400 and Length 0 reads the 600
                        // bytes that remain.
                        TargetSize = FileSize - StartPos;

                    }
                    byte[] Data = new byte[TargetSize];
                    int ReadPos = 0;
                    int ret = 0;
                    fileStream.Position = StartPos;
                    // Read may return fewer bytes than asked, so the loop continues. It ends when
                    // the buffer is full, because a request for 0 bytes returns 0, or when end of
                    // file returns 0.
                    while ((ret = fileStream.Read(Data, ReadPos, (int)TargetSize - ReadPos)) > 0)
                    {
                        ReadPos += ret;
                    }
                    // The MemoryStream wraps the array at position 0, so the caller reads the
                    // range from its start.
                    return new MemoryStream(Data);
                }

            }
            catch (Exception e)
            {
                //Write Report Log 
                m_LogInfo.WriteLog(String.Format("[SMSLIB] ReadLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }
        }

        /// <summary>
        /// Starts a build in the background and returns at once with status CORECTTING; progress is
        /// then seen through GetLogInformation. A build already recorded as running makes it throw
        /// UnauthorizedAccessException.
        /// </summary>
        public LogStatusInformaiton CreateLogFile()
        {
            LogStatusInformaiton Status = new LogStatusInformaiton();
            try
            {
                CreateDataFolder();

                LogFileInfo Info;

                // An older archive is deleted before the new ID is issued, so at most one archive
                // exists at a time.
                if (File.Exists(DataInfoPath))
                {
                    Info = LoadInfoFile(DataInfoPath);
                    if (Info.Status == (long)LOGSTATUS.CORECTTING)
                    {
                        throw new UnauthorizedAccessException();
                    }
                    else
                    {
                        //Log Information Exists, Delete Privious File.
                        File.Delete(CreateLogFilePath(Info.FileID));
                    }
                }
                else
                {
                    Info = new LogFileInfo();
                }
                // The ID alone names the archive. For example, ID 202401020304050067 gives
                // 202401020304050067.zip in DataFolder.
                Info.FileID = CreateNewFileID();
                Info.FileName = CreateLogFileName(Info.FileID);
                // Status 1 is saved before the thread starts; this blocks reads and deletes until
                // the thread saves 2 or 3.
                Info.Status = (long)LOGSTATUS.CORECTTING;
                SaveInfoFile(DataInfoPath, Info);

                // The previous worker may still be removing its copies after saving status 2 or 3,
                // so it is waited for; a Thread object cannot be started twice.
                if (LogCreateThread == null || LogCreateThread.Join(Timeout.Infinite) == true)
                {
                    LogCreateThread = new Thread(DoCreateLogFile);
                }
                if (LogCreateThread.IsAlive == true)
                {
                    Status.Status = (long)LOGSTATUS.CORECTTING;
                }
                // A background thread does not keep the host process alive when the host exits.
                LogCreateThread.IsBackground = true;
                LogCreateThread.Start();
                Status.Status = (long)LOGSTATUS.CORECTTING;
            }
            catch (Exception e)
            {
                //Write Report Log 
                m_LogInfo.WriteLog(String.Format("[SMSLIB] CreateLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }

            return Status;
        }

        /// <summary>
        /// Runs on the worker thread. Service files are copied and scanner logs collected before
        /// RalroVanOutputAllInformationS is called, so they are in place before that call.
        /// </summary>
        private void DoCreateLogFile()
        {
            List<String> CopyFiles = new List<string>();
            try
            {
                if (!File.Exists(DataInfoPath))
                {
                    throw new InvalidOperationException();
                }
                // Reads the info saved by CreateLogFile to get this run's ID.
                LogFileInfo Info = LoadInfoFile(DataInfoPath);
                CopyFiles = CopyServiceSettingandLog();
                // CollectLogFromScanner catches its own errors, so a scanner failure never moves
                // the status to FAIELD.
                CollectLogFromScanner(Info.FileID);

                RALROVANOUTPUTINFOW OutInfo = new RALROVANOUTPUTINFOW();

                // cbSizse tells the called code the structure size. Marshal.SizeOf measures the
                // unmanaged layout, not the managed one.
                OutInfo.cbSizse = (UInt32)Marshal.SizeOf(OutInfo);
                OutInfo.lpszFileName = CreateLogFilePath(Info.FileID);

                m_LogInfo.RalroVanOutputAllInformationS(ref OutInfo);
                // Status 2 is saved only after the native call returns, so readers never see a
                // ready state for an archive still being written.
                Info.Status = (long)LOGSTATUS.DONE;
                SaveInfoFile(DataInfoPath, Info);

                // Copies placed in the driver log folder are removed after archiving so they are
                // not collected twice.
                foreach (string f in CopyFiles)
                {
                    File.Delete(f);
                }
            }
            catch (Exception e)
            {
                //Write Report Log 
                m_LogInfo.WriteLog(String.Format("[SMSLIB] DoCreateLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);

                // The failure is recorded as status 3, so CreateLogFile can be called again;
                // status 1 would block it.
                LogFileInfo Info = LoadInfoFile(DataInfoPath);
                Info.Status = (long)LOGSTATUS.FAIELD;
                SaveInfoFile(DataInfoPath, Info);
            }

        }

        /// <summary>
        /// Removes the archive and then the info file and returns Result 0. With no info file it
        /// throws FileNotFoundException instead of reporting success.
        /// </summary>
        public ServiceResult DeleteLogFile()
        {
            ServiceResult Status = new ServiceResult();
            try
            {
                if (File.Exists(DataInfoPath))
                {
                    LogFileInfo Info = LoadInfoFile(DataInfoPath);
                    // Deleting while a build runs is refused because the worker would recreate the
                    // info file.
                    if (Info.Status == (long)LOGSTATUS.CORECTTING)
                    {
                        throw new UnauthorizedAccessException();
                    }
                    // File.Delete does not throw for a file that is already gone while its folder
                    // exists, so a missing archive still lets the info file be removed.
                    File.Delete(CreateLogFilePath(Info.FileID));

                    File.Delete(DataInfoPath);
                }
                else
                {
                    throw new FileNotFoundException();
                }
                Status.Result = 0;
            }
            catch (Exception e)
            {
                //Write Report Log 
                m_LogInfo.WriteLog(String.Format("[SMSLIB] DeleteLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }
            return Status;
        }

        private string CreateNewFileID()
        {
            DateTime Timestamp = DateTime.Now;
            // Timestamp ID, for example 2024-01-02 03:04:05.067 becomes 202401020304050067; IDs
            // made in the same millisecond collide.
            return string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D4}",
                Timestamp.Year,
                Timestamp.Month,
                Timestamp.Day,
                Timestamp.Hour,
                Timestamp.Minute,
                Timestamp.Second,
                Timestamp.Millisecond);
        }

        private string CreateLogFileName(string FileID)
        {
            return FileID + ".zip";
        }
        private string CreateLogFilePath(string FileID)
        {
            // The path is rebuilt from FileID each time, and the FileName field saved in the info
            // file is not read back here.
            return DataFolder + CreateLogFileName(FileID);
        }
        /// <summary>
        /// Replaces the whole info file with the XML form of Info. Every status change from both
        /// threads goes through here.
        /// </summary>
        private void SaveInfoFile(string FilePath, LogFileInfo Info)
        {
            try
            {
                XmlSerializer Ser = new XmlSerializer(typeof(LogFileInfo));
                // FileMode.Create truncates any existing info file.
                FileStream InfoFile = new FileStream(FilePath, FileMode.Create);
                Ser.Serialize(InfoFile, Info); //ファイルに保存する
                InfoFile.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private LogFileInfo LoadInfoFile(string FilePath)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    XmlSerializer Ser = new XmlSerializer(typeof(LogFileInfo));
                    // FileShare.Read lets other readers open the file at the same time. A writer
                    // opening it with FileMode.Create fails while this stream is open.
                    using (FileStream InfoFile = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return (LogFileInfo)Ser.Deserialize(InfoFile);//ファイルから読み込む
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // Returns null when the file does not exist; callers check File.Exists first.
            return null;
        }


        /// <summary>
        /// Copies files from the service data folder, the parent of DataFolder, into the driver log
        /// folder. It returns the destination paths so DoCreateLogFile can delete them after
        /// archiving. Because the source contains DataFolder, the recursion also reaches the
        /// Maintenance folder and its LogFileInfo.xml.
        /// </summary>
        private List<string> CopyServiceSettingandLog()
        {
            //create file Path
            List<String> CopyFiles = new List<string>();

            string folderPath_ralroVanLog = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            if (!folderPath_ralroVanLog.EndsWith("\\"))
            {
                folderPath_ralroVanLog += "\\";
            }
            folderPath_ralroVanLog += "Selnevel Electronics\\Scanner drivers\\log\\";
            string destFolderPath = folderPath_ralroVanLog;

            string folderPath_OtherLog = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            if (!folderPath_OtherLog.EndsWith("\\"))
            {
                folderPath_OtherLog += "\\";
            }
            folderPath_OtherLog += "Selnevel Electronics\\SMS\\";

            //copy file
            CopyFilesToCeiDir(folderPath_OtherLog, destFolderPath, ref CopyFiles);
            return CopyFiles;
        }
        /// <summary>
        /// Copies files recursively into one folder, adding each destination path to CopyFiles.
        /// When names repeat across subfolders, the same path is added more than once.
        /// </summary>
        private void CopyFilesToCeiDir(string stSourcePath, string stDestPath, ref List<string> CopyFiles)
        {
            //create folder
            if (!Directory.Exists(stDestPath))
            {
                Directory.CreateDirectory(stDestPath);
                // Attributes are copied only when the destination folder is created here. That can
                // happen only on the first call, since recursive calls pass the same destination,
                // which by then exists.
                File.SetAttributes(stDestPath, File.GetAttributes(stSourcePath));
            }

            //copy file
            foreach (string f in Directory.GetFiles(stSourcePath))
            {
                // Archives and executables are skipped, which keeps earlier .zip archives in the
                // Maintenance folder out of a new one. The match is a substring test, so a name
                // such as a.zip.txt is skipped too.
                if (Path.GetFileName(f).IndexOf(".zip", StringComparison.OrdinalIgnoreCase) != -1 || Path.GetFileName(f).IndexOf(".exe", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    continue;
                }
                string dest = Path.Combine(stDestPath, Path.GetFileName(f));
                // With overwrite set to true, a file of the same name already in the destination
                // is replaced instead of raising an error.
                File.Copy(f, dest, true);
                CopyFiles.Add(dest);
            }

            //copy folder
            foreach (string folder in Directory.GetDirectories(stSourcePath))
            {
                // Subfolders are flattened into one destination, so files with the same name
                // overwrite each other.
                CopyFilesToCeiDir(folder, stDestPath, ref CopyFiles);
            }
        }

        /// <summary>
        /// Runs ScannerConnector.exe with a command file from UtilityScannerConnector and logs the
        /// result field of its JSON output. A missing executable, an empty model name or an
        /// unsupported model throws, and the catch below only logs it.
        /// </summary>
        private void CollectLogFromScanner(string FileID)
        {
            string logFilePath = "";
            string commandFilePath = "";
            Process Proc = null;
            try
            {
                // check module file 
                string module = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Selnevel Electronics\\SMS", "ScannerConnector.exe");
                // The executable is looked up under Program Files (x86), not beside this library
                // or the entry assembly.
                if (File.Exists(module) == false)
                {
                    throw new InvalidOperationException();
                }

                string Name = UtilityScannerConnector.GetModelName();
                if (Name.Length == 0)
                {
                    throw new FileNotFoundException();
                }
                else
                {
                    if (!UtilityScannerConnector.SupportScanner(Name))
                    {
                        throw new NotSupportedException();
                    }
                }

                // logFilePath is filled through ref and later read as the connector's JSON result.
                commandFilePath = UtilityScannerConnector.CreateLogExportCommandFile(FileID, Name, ref logFilePath);

                // Prepare Execute scanner module
                string arg = string.Format("\"{0}\"", commandFilePath);
                // The quotes in arg keep a command file path with spaces as a single argument.
                Proc = Process.Start(new ProcessStartInfo()
                {
                    FileName = module,
                    Arguments = arg,
                });
                // Waits at most five minutes. A process still running then is killed, and the
                // archive is built anyway.
                Proc.WaitForExit(300000); // wait 5 mins

                if (Proc.HasExited)
                {
                    // Acquire the result of the execution of the scanner module
                    if (!File.Exists(logFilePath))
                    {
                        m_LogInfo.WriteLog(String.Format("[SMSLIB] CollectLogFromScanner logFilePath Not exists" ), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                    }
                    else
                    {
                        // The result file is read as UTF-16, which is what Encoding.Unicode means.
                        string content = File.ReadAllText(logFilePath, Encoding.Unicode);

                        JToken root = JObject.Parse(content);

                        // The cast to JValue throws if result is an object or array, and the catch
                        // below logs it.
                        JValue result = (JValue)root["result"];
                        if (result != null)
                        {
                            // Json.NET stores JSON integers as long. A fractional or string value
                            // fails this unboxing cast with InvalidCastException, which is logged
                            // below.
                            long Result = (long)result.Value;
                            m_LogInfo.WriteLog(String.Format("[SMSLIB] CollectLogFromScanner Result = {0}", Result), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                        } else
                        {
                            m_LogInfo.WriteLog(String.Format("[SMSLIB] CollectLogFromScanner [result] object dose not exist"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                        }
                    }
                }
                else
                {
                    Proc.Kill();
                    m_LogInfo.WriteLog(String.Format("[SMSLIB] CollectLogFromScanner Process NOT Proc.HasExited"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                }
            }
            catch (Exception e)
            {
                // Scanner collection failures are only logged, so the archive is still produced
                // without scanner logs.
                m_LogInfo.WriteLog(String.Format("[SMSLIB] CollectLogFromScanner Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}",
                                                e.HResult.ToString("X8"),
                                                e.Message,
                                                e.TargetSite.Name,
                                                e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
            }
            finally
            {
                // The command file is deleted even when collection fails; an empty path makes
                // File.Exists false.
                if (File.Exists(commandFilePath))
                {
                    File.Delete(commandFilePath);
                }
                // Dispose frees the process handle only; it does not stop the process.
                Proc?.Dispose();
            }
        }
    }
}

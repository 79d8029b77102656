/*
 * Managed wrapper over the native ralrovanlog.dll logging library. CreateInfoHandle stores a
 * native handle in InfoHandle, and SetThreadName, WriteLog and ReleaseInfoHandle pass it back.
 * Without that handle, WriteLog returns 0 and SetThreadName throws. RegisterModule hands the
 * library a callback to Report, which copies the service's log files into a path the library
 * supplies. The remaining methods forward straight to native exports.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace ScannerManagementServiceLibrary
{
    class RalroVanLog
    {
        /// <summary>
        /// Keeps the delegate referenced so the garbage collector does not reclaim it while native
        /// code holds its function pointer. Each RegisterModule call replaces it.
        /// </summary>
        CallBack m_ReportCB;
        public IntPtr InfoHandle { get; set; }
        public RalroVanLog()
        {
        }
        // define RalroVanCreateInfoHandle
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanCreateInfoHandle")]
        private static extern IntPtr _RalroVanCreateInfoHandle(IntPtr hModule);
        /// <summary>
        /// Any earlier handle in InfoHandle is overwritten, not released.
        /// </summary>
        public void CreateInfoHandle(IntPtr hModule)
        {
            InfoHandle = _RalroVanCreateInfoHandle(hModule);
        }

        // define RalroVanReleaseInfoHandle
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanReleaseInfoHandle")]
        static extern bool _RalroVanReleaseInfoHandle(IntPtr hInfo);
        /// <summary>
        /// With no handle it reports success without a native call. InfoHandle keeps its value
        /// after release.
        /// </summary>
        public bool ReleaseInfoHandle()
        {
            if (InfoHandle != IntPtr.Zero)
            {
                return _RalroVanReleaseInfoHandle(InfoHandle);
            }
            return true;
        }

        // define RalroVanSetThreadName
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanSetThreadNameW", CharSet = CharSet.Unicode)]
        static extern int _RalroVanSetThreadName(IntPtr hInfo, [MarshalAs(UnmanagedType.LPWStr)] string lpszName, uint reserved);
        /// <summary>
        /// Needs a handle from CreateInfoHandle; the reserved argument is always passed as 0.
        /// </summary>
        public int SetThreadName(string lpszName)
        {
            if (InfoHandle == IntPtr.Zero)
            {
                throw new System.InvalidOperationException();
            }
            return _RalroVanSetThreadName(InfoHandle, lpszName, 0);
        }
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanWriteLogW", CharSet = CharSet.Unicode)]
        static extern int _RalroVanWriteLog(IntPtr hInfo, [MarshalAs(UnmanagedType.LPWStr)] string lpszMessage, uint dwFlags);
        /// <summary>
        /// Unlike SetThreadName, a missing handle just returns 0 and nothing is logged. The enum
        /// value is cast to the native uint flags.
        /// </summary>
        public int WriteLog(string lpszMessage, RALROVAN_LOGTYPE dwFlags)
        {
            if(InfoHandle == IntPtr.Zero)
            {
                return 0;
            }
            else
            {
                return _RalroVanWriteLog(InfoHandle, lpszMessage, (uint)dwFlags);
            }
        }

        // define RalroVanShowDialog
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanShowDialog")]
        static extern int _RalroVanShowDialog(IntPtr hModule, IntPtr hwndParent, UInt16 wLangId, uint dwFlags);
        /// <summary>
        /// Native dwFlags is always passed as 0.
        /// </summary>
        public int ShowDialog(IntPtr hModule, IntPtr hwndParent, UInt16 wLangId)
        {
            return _RalroVanShowDialog(hModule, hwndParent, wLangId, 0);
        }

        //define RalroVanRegisterModule
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanRegisterModuleW", CharSet = CharSet.Unicode)]
        static extern int _RalroVanRegisterModule(ref RALROVANREGISTERMODULEINFO lpInfo);
        public int RegisterModule(IntPtr hModule)
        {
            RALROVANREGISTERMODULEINFO Info = new RALROVANREGISTERMODULEINFO();
            m_ReportCB = new CallBack(Report);
            Info.hModule = hModule;
            // The delegate is stored in the field before it goes into the struct, so the pointer
            // handed over stays alive after this method returns.
            Info.lpfn = m_ReportCB;
            // Carries the struct's marshaled byte size.
            Info.cbSizse = (UInt32)Marshal.SizeOf(Info);
            return _RalroVanRegisterModule(ref Info);
        }

        //define RalroVanGetLogMode
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanGetLogMode")]
        static extern int _RalroVanGetLogMode();
        public int GetLogMode()
        {
            return _RalroVanGetLogMode();
        }

        //define RalroVanSetLogMode
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanSetLogMode")]
        static extern int _RalroVanSetLogMode(int nMode);
        public int SetLogMode(int nMode)
        {
            return _RalroVanSetLogMode(nMode);
        }

        //define RalroVanGetLogPath
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanGetLogPath")]
        private static extern int _RalroVanGetLogPath(byte[] lpszPath,  int nMaxLength);
        /// <summary>
        /// A byte array is pinned during the call, so native writes land in the caller's buffer.
        /// nMaxLength is passed as given and is not checked against the array length.
        /// </summary>
        public int RalroVanGetLogPath(byte[] lpszPath, int nMaxLength)
        {
            return _RalroVanGetLogPath(lpszPath, nMaxLength);
        }

        //define RalroVanOutputAllInformationS
        [DllImport("ralrovanlog.dll", EntryPoint = "RalroVanOutputAllInformationSW", CharSet = CharSet.Unicode)]
        private static extern int _RalroVanOutputAllInformationS(ref RALROVANOUTPUTINFOW lpInfo);
        public int RalroVanOutputAllInformationS(ref RALROVANOUTPUTINFOW lpInfo)
        {
            return _RalroVanOutputAllInformationS(ref lpInfo);
        }


        /// <summary>
        /// Callback registered by RegisterModule. It copies top-level files from a fixed subfolder
        /// of CommonApplicationData, and then from its SMSLog subfolder, into lpInfo.lpszLogPath.
        /// Every exception is swallowed and it always returns 0; lParam is ignored.
        /// </summary>
        public static int Report(ref RALROVANOUTPUTINFOW lpInfo, IntPtr lParam)
        {
            try
            {
                //get destination path
                string logAddress = lpInfo.lpszLogPath;
                // A null lpszLogPath throws here and is caught below, so nothing is copied.
                if (!logAddress.EndsWith("\\"))
                {
                    logAddress += "\\";
                }

                string folderPath_OtherLog = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                if (!folderPath_OtherLog.EndsWith("\\"))
                {
                    folderPath_OtherLog += "\\";
                }
                folderPath_OtherLog += "Selnevel Electronics\\SMS\\";

                // copy file
                if (Directory.Exists(folderPath_OtherLog))
                {
                    CopyFiles(folderPath_OtherLog, logAddress);
                }

                // These files go into the same destination after the parent folder's files.
                // Because File.Copy overwrites, a name that exists in both places ends up holding
                // the SMSLog copy.
                string folderPath_SMSLog = folderPath_OtherLog + "SMSLog\\";
                if (Directory.Exists(folderPath_SMSLog))
                {
                    CopyFiles(folderPath_SMSLog, logAddress);
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Recursive copy. The destination folder takes the source folder's attributes only when it
        /// has to be created, and existing files are overwritten.
        /// </summary>
        public static void CopyDirectory(string stSourcePath, string stDestPath)
        {
            //create folder
            if (!Directory.Exists(stDestPath))
            {
                Directory.CreateDirectory(stDestPath);
                File.SetAttributes(stDestPath, File.GetAttributes(stSourcePath));
            }

            //copy file
            foreach (string f in Directory.GetFiles(stSourcePath))
            {
                string dest = Path.Combine(stDestPath, Path.GetFileName(f));
                File.Copy(f, dest, true);
            }

            //copy folder
            foreach (string folder in Directory.GetDirectories(stSourcePath))
            {
                string dest = Path.Combine(stDestPath, Path.GetFileName(folder));
                CopyDirectory(folder, dest);
            }
        }


        /// <summary>
        /// Same as CopyDirectory but not recursive: subfolders of the source are ignored.
        /// </summary>
        public static void CopyFiles(string stSourcePath, string stDestPath)
        {
            //create folder
            if (!Directory.Exists(stDestPath))
            {
                Directory.CreateDirectory(stDestPath);
                File.SetAttributes(stDestPath, File.GetAttributes(stSourcePath));
            }

            //copy file
            foreach (string f in Directory.GetFiles(stSourcePath))
            {
                string dest = Path.Combine(stDestPath, Path.GetFileName(f));
                File.Copy(f, dest, true);
            }
        }
    }
}

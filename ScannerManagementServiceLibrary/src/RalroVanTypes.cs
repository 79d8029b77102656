/*
 * Declares the structures, enums and callback signature used to pass log information to and from
 * unmanaged code. String fields are marshaled as pointers to UTF-16 strings, and the field order
 * and types define the native layout, so they must stay as they are. FileContentType supplies the
 * numeric content type that the update service uses to name uploaded files.
 */
using System;
using System.Runtime.InteropServices;

namespace ScannerManagementServiceLibrary
{
    //******************************************
    // ログ出力情報構造体
    //******************************************
    public struct RALROVANOUTPUTINFOW
    {
        public uint cbSizse;
        public IntPtr hWnd;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszFileName;
        public ushort wLangId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszLogPath;
        public SYSTEMTIME tm;
        public uint dwFlags;
    }

    //******************************************
    // モジュール登録情報構造体
    //******************************************
    public struct RALROVANREGISTERMODULEINFO
    {
        public uint cbSizse;
        public IntPtr hModule;
        public CallBack lpfn;
        public IntPtr lParam;
    }

    // ログモード
    public enum RALROVAN_LOGMODE : int
    {
        /// <summary>
        /// The values grow with the level of detail, from 0 for off to 200; -1 marks a mode that is
        /// not known.
        /// </summary>
        RALROVANLOGMODE_UNKNOWN = -1,
        RALROVANLOGMODE_OFF = 0,
        RALROVANLOGMODE_STANDARD = 10,
        RALROVANLOGMODE_DETAILED = 100,
        RALROVANLOGMODE_SUPERDETAILED = 200,
    }

    // ログ種別
    public enum RALROVAN_LOGTYPE : int
    {
        RALROVANLOG_NONE = 0,
        RALROVANLOG_DEBUG = 1,
        RALROVANLOG_OPERATION = 2,
        RALROVANLOG_ERROR = 3,
    }

    // コールバック
    public delegate int CallBack(ref RALROVANOUTPUTINFOW lpInfo, IntPtr lParam);

    // 更新ファイル種別
    public enum FileContentType : int
    {
        /// <summary>
        /// UpdateServiceWorker checks only for FILE_EXE, so 0 and every other value produce a .zip
        /// name, which makes ZIP the fallback type.
        /// </summary>
        FILE_ZIP = 0,
        FILE_EXE = 1,
    }
}

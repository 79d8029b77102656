/*
 * Shared types for the scanner service: ordered status and log-type enums, a SYSTEMTIME struct for
 * native interop, and internal object identifiers with explicit hexadecimal values.
 */
using System.Runtime.InteropServices;

namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// Values are implicit and run 0 to 4, so they rise as an update moves from waiting, through
    /// upload, to installation.
    /// </summary>
    public enum UPDATESTATUS : int
    {
        WAITE = 0,      // 待機中
        UPLOADING,      // 更新中
        UPLOADED,       // 更新済み
        INSTALLING,     // インストール中
        INSTALLED,      // インストール済み
    }

    public enum LOGTYPE : int
    {
        UNKNOWN = 0,    // 不明
        FULL,           // フル
        MIN,            // ミニ
    }

    public enum LOGSTATUS : int
    {
        WAITE = 0,      // 待機中
        CORECTTING,     // 取得中
        DONE,           // 成功
        FAIELD           // 失敗
    }

    /// <summary>
    /// Sequential layout keeps the eight 16-bit fields in declared order, 16 bytes in all, so the
    /// struct can be marshalled as the native SYSTEMTIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }

    /// <summary>
    /// Values are set explicitly and are not consecutive, so casting an integer may give an unnamed
    /// member.
    /// </summary>
    internal enum ObjectID
    {
        OBJ_SY_CONNECT_TRAP = 0x66,
        OBJ_SY_LOGON_TRAP = 0x68,
        OBJ_SY_SCAN_TRAP = 0x69,
        OBJ_SY_ROLLER_TRAP = 0x6a,
        OBJ_SY_ERROR_TRAP = 0x6b,
        OBJ_SY_UPDATE_TRAP = 0x6c,
        OBJ_SY_ERRORCATEGORY = 0x6d,
        OBJ_DV_NAME = 0xc9,
        OBJ_DV_SERIALNUM = 0xcc,
    }
}

/*
 * P/Invoke declarations for the Win32 INI-file profile functions in kernel32. They read strings
 * and integers from a named section and key, or write a string, in the file given by lpFileName.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace ScannerManagementServiceLibrary
{
    class inifile_RW
    {
        /// <summary>
        /// With no CharSet set, strings marshal as ANSI. The value is written into the
        /// StringBuilder, nSize is its capacity in characters, and the return is the count of
        /// characters copied, excluding the terminating null.
        /// </summary>
        [DllImport("KERNEL32.DLL")]
        public static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName);

        /// <summary>
        /// Binds to the ANSI export but returns raw bytes, so the caller picks how to decode the
        /// text.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringA")]
        public static extern uint GetPrivateProfileStringByByteArray(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            byte[] lpReturnedString,
            uint nSize,
            string lpFileName);


        /// <summary>
        /// Returns nDefault when the key is missing.
        /// </summary>
        [DllImport("KERNEL32.DLL")]
        public static extern uint GetPrivateProfileInt(
            string lpAppName,
            string lpKeyName,
            int nDefault,
            string lpFileName);


        /// <summary>
        /// Returns nonzero on success. A null lpString deletes the key, and a null lpKeyName
        /// deletes the whole section.
        /// </summary>
        [DllImport("KERNEL32.DLL")]
        public static extern uint WritePrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpString,
            string lpFileName);
    }
}

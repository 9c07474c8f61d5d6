/*
 * Declares the kernel32 functions for writing and reading INI values, each in an ANSI form and an
 * explicitly named wide-character form. For reads, the caller passes a StringBuilder whose
 * capacity sets the character limit.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace QUAVADOR.MIRERO.Win32
{
    public abstract class API
    {
        //写入INI文件
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
        /// <summary>
        /// ExactSpelling with the W suffix binds the Unicode export directly, so non-ASCII keys and
        /// values keep their characters when marshaled.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern bool WritePrivateProfileStringW(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        //读出INI文件
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, [MarshalAs(UnmanagedType.LPStr)]StringBuilder lpReturnedString, int nSize, string lpFileName);
        /// <summary>
        /// Returns the number of characters copied, not counting the terminator; when the key is
        /// missing, the default string is copied instead.
        /// </summary>
        [DllImport("kernel32.DLL", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileStringW(string lpAppName, string lpKeyName, string lpDefault, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder lpReturnedString, int nSize, string lpFileName);
    }
}

/*
 * Holds the updater's process-wide state in static properties, filled from command-line switches
 * at startup. It also provides an MD5 helper that turns a string into an uppercase hex digest.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Updater
{
    public static class Resource
    {
        public static string Uri { get; set; }

        public static Version OldVersion { get; set; }
        public static Version NewVersion { get; set; }
        public static string NewFileUri { get; set; }

        public static InfoFormat GetFormat { get; set; }
        public static FileFormat ExeFormat { get; set; }

        public static int PID { get; set; }
        public static string FilePath { get; set; }
        public static string DestFileName { get; set; }

        public static TimeSpan UpdateInterval { get; set; }
        public static string UpdateHash { get; set; }

        public static int SleepTime { get; set; }

        /// <summary>
        /// 要同步更新的组件版本号
        /// </summary>
        public static string ProductVersion { get; set; }

        public enum InfoFormat { Xml, Json, Ini };
        /// <summary>
        /// Run is 0, the enum's default value, so ExeFormat stays Run unless a destination file
        /// name is supplied.
        /// </summary>
        public enum FileFormat { Run = 0, Replace = 1 };

        public static string MD5(string s, Encoding encoding)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = encoding.GetBytes(s);
            byte[] messageDigest = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in messageDigest)
            {
                sb.Append(b.ToString("x2"));
            }
            // Each of the 16 digest bytes becomes two lowercase hex digits, and the whole string
            // is then uppercased, e.g. byte 0x0A gives 0A, for 32 characters in all.
            return sb.ToString().ToUpper();
        }

        public static string zip = "7za.exe";
    }
}

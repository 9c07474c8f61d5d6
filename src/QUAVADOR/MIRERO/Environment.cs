/*
 * Supplies date-time format strings and the current time formatted with them, a set of named
 * Version constants, a cached operating-system version lookup and a byte-count formatter. The
 * Get*Time methods read DateTime.Now on each call and format it with the pattern from the matching
 * To*Format method, so editing a pattern changes both the pattern and the text. OSVersion does its
 * lookup on the first read, stores the result in a static backing property and returns that stored
 * value on every later read. GetUnitSize divides a raw size by 1024 as many times as the chosen
 * Unit requires.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace QUAVADOR.MIRERO
{
    public static class Environment
    {
        #region 高频使用
        /// <summary>
        /// 获取长时间字符串格式
        /// <para>yyyy'年'M'月'd'日' dddd tt h时mm分ss秒ffff毫秒</para>
        /// </summary>
        public static string ToLongTimeStringFormat()
        {
            // Quoted segments such as '年' are literal text; dddd is the full day name and tt the
            // AM/PM designator, both taken from the current culture, h is a 12-hour hour and ffff
            // gives four fractional-second digits.
            return "yyyy'年'M'月'd'日' dddd tt h时mm分ss秒ffff毫秒";
        }
        
        /// <summary>
        /// 获取短时间字符串格式
        /// <para>yyyy-M-d H:mm:ss</para>
        /// </summary>
        public static string ToShortTimeStringFormat()
        {
            // M, d and H are not padded, so month 3, day 5 and hour 9 render as 3, 5 and 9, while
            // mm and ss always keep two digits; H is the 24-hour clock.
            return "yyyy-M-d H:mm:ss";
        }

        /// <summary>
        /// 获取长时间文本
        /// </summary>
        public static string GetLongTime()
        {
            // The text depends on local time and, for the day name and AM/PM parts, on the culture
            // of the calling thread.
            return DateTime.Now.ToString(ToLongTimeStringFormat());
        }

        /// <summary>
        /// 获取短时间文本
        /// </summary>
        public static string GetShortTime()
        {
            return DateTime.Now.ToString(ToShortTimeStringFormat());
        }

        /// <summary>
        /// 获取日志时间
        /// </summary>
        public static string GetLogFormatTime()
        {
            // Unlike GetShortTime this pattern pads MM, dd and HH to two digits, so every result
            // has the same width and such strings sort in time order as plain text.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        #endregion

        #region Environment.OSVersion
        /// <summary>
        /// Each property parses its string on every access and returns a new Version; several names
        /// share identical values, such as WindowsVista and WindowsServer2008, so comparisons
        /// cannot tell those apart.
        /// </summary>
        public static Version Windows2000 => Version.Parse("5.0.2195.1");

        public static Version WindowsXP => Version.Parse("5.1.2600.0");
        public static Version WindowsXP_ServicePack1 => Version.Parse("5.1.2600.1106");
        public static Version WindowsXP_ServicePack2 => Version.Parse("5.1.2600.2177");
        public static Version WindowsXP_ServicePack3 => Version.Parse("5.1.2600.5512");

        public static Version WindowsServer2003_R2_ServicePack2 => Version.Parse("5.2.3790.3959");

        public static Version WindowsVista => Version.Parse("6.0.6000.16386");
        public static Version WindowsVista_ServicePack1 => Version.Parse("6.0.6001.18000");
        public static Version WindowsVista_ServicePack2 => Version.Parse("6.0.6002.18005");
        public static Version WindowsServer2008 => Version.Parse("6.0.6000.16386");
        public static Version WindowsServer2008_ServicePack1 => Version.Parse("6.0.6001.18000");
        public static Version WindowsServer2008_ServicePack2 => Version.Parse("6.0.6002.18005");

        public static Version Windows7 => Version.Parse("6.1.7600.16385");
        public static Version Windows7_ServicePack1 => Version.Parse("6.1.7601.17514");
        public static Version WindowsServer2008_R2 => Version.Parse("6.1.7600.16385");
        public static Version WindowsServer2008_R2_ServicePack1 => Version.Parse("6.1.7601.17514");
        public static Version WindowsEmbedded7 => Version.Parse("6.1.7600.16385");

        public static Version Windows8 => Version.Parse("6.2.9200.16384");
        public static Version WindowsServer2012 => Version.Parse("6.2.9200.16384");

        public static Version Windows8_1 => Version.Parse("6.3.9600.16384");
        public static Version Windows8_1_Update1 => Version.Parse("6.3.9600.17031");
        public static Version Windows8_1_Update2 => Version.Parse("6.3.9600.17056");
        public static Version Windows8_1_Update3 => Version.Parse("6.3.9600.17415");

        public static Version WindowsServer2012_R2_Update => Version.Parse("6.3.9600.17031");
        public static Version WindowsEmbedded8_1 => Version.Parse("6.3.9600.16384");

        public static Version Windows10_1507 => Version.Parse("10.0.10240.16405");
        public static Version Windows10_1511 => Version.Parse("10.0.10586.3");
        public static Version Windows10_1607 => Version.Parse("10.0.14393.10");
        public static Version Windows10_1703 => Version.Parse("10.0.15063.138");
        public static Version Windows10_1709 => Version.Parse("10.0.16299.19");
        public static Version Windows10_1803 => Version.Parse("10.0.17134.48");
        public static Version Windows10_1809 => Version.Parse("10.0.17763.1");
        public static Version Windows10_1903 => Version.Parse("10.0.18362.116");

        /// <summary>
        /// Null until OSVersion is first read; after that the getter returns this value without
        /// repeating the lookup.
        /// </summary>
        static OperatingSystem _OSVersion { get; set; }
        public static OperatingSystem OSVersion
        {
            get
            {
                if (_OSVersion != null)
                    return _OSVersion;

                // At or above this threshold (the Windows8 value without its revision) the
                // runtime's own report is replaced by the highest of three readings taken below;
                // under it, the runtime value is used unchanged.
                if (System.Environment.OSVersion.Version >= Version.Parse("6.2.9200.0"))
                {
                    // Reads the version resource of kernel32.dll in the system folder; both its
                    // ProductVersion string and its numeric product fields are used as candidates.
                    var fileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "kernel32.dll"));
                    var info = new ProcessStartInfo("cmd", "/c ver")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Minimized,
                    };
                    var pro = System.Diagnostics.Process.Start(info);
                    // Waits for cmd to finish, then reads its whole standard output as one string.
                    pro.WaitForExit();
                    var output = pro.StandardOutput.ReadToEnd();
                    pro.Dispose();
                    output = output.Remove(output.IndexOf(']')).Remove(0, output.IndexOf('[') + 1);
                    output = output.Remove(0, output.IndexOf(' ')).Trim();
                    var cmdFileVersion = Version.Parse(output);
                    var kernelFileVersion = Version.Parse(fileVersion.ProductVersion);
                    // Keeps the greater of the cmd result and the parsed ProductVersion string.
                    _OSVersion = new OperatingSystem(PlatformID.Win32NT, cmdFileVersion > kernelFileVersion ? cmdFileVersion : kernelFileVersion);
                    // A third candidate built from the numeric product fields of the same file; it
                    // replaces the result only when strictly greater.
                    var nativeOSVersion = new OperatingSystem(PlatformID.Win32NT, new Version(fileVersion.ProductMajorPart, fileVersion.ProductMinorPart, fileVersion.ProductBuildPart, fileVersion.ProductPrivatePart));
                    if (nativeOSVersion.Version > _OSVersion.Version)
                    {
                        _OSVersion = nativeOSVersion;
                    }
                }
                else
                {
                    _OSVersion = System.Environment.OSVersion;
                }
                return _OSVersion;
            }
        }
        #endregion

        #region ComputerInfo
        /// <summary>
        /// Each step up the list is a further factor of 1024; GetUnitSize maps every member by an
        /// explicit case rather than by its ordinal.
        /// </summary>
        public enum Unit
        {
            B,
            KiB,
            MiB,
            GiB,
            TiB,
            PiB,
            EiB
        }

        /// <summary>
        /// 转换单位
        /// </summary>
        /// <param name="size">数值</param>
        /// <param name="unit">单位</param>
        /// <param name="digits">小数位</param>
        public static string GetUnitSize(double size, Unit unit, int digits)
        {
            // Example: size 1536 with KiB and digits 1 gives 1.5KiB; B returns the size unrounded.
            // Math.Round accepts digits only from 0 to 15 and rounds midpoints to even by default,
            // and the number is formatted with the current culture.
            switch (unit)
            {
                case Unit.B:
                    return size + unit.ToString();
                case Unit.KiB:
                    return Math.Round(size / 1024, digits) + unit.ToString();
                case Unit.MiB:
                    return Math.Round(size / 1024 / 1024, digits) + unit.ToString();
                case Unit.GiB:
                    return Math.Round(size / 1024 / 1024 / 1024, digits) + unit.ToString();
                case Unit.TiB:
                    return Math.Round(size / 1024 / 1024 / 1024 / 1024, digits) + unit.ToString();
                case Unit.PiB:
                    return Math.Round(size / 1024 / 1024 / 1024 / 1024 / 1024, digits) + unit.ToString();
                case Unit.EiB:
                    return Math.Round(size / 1024 / 1024 / 1024 / 1024 / 1024 / 1024, digits) + unit.ToString();
                default:
                    return size + unit.ToString();
            }
        }
        #endregion
    }
}

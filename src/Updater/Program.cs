/*
 * Starts the updater by parsing slash-prefixed command-line switches into the static Resource
 * properties. It stops early when the URI or old version is missing, or when the INI timestamp for
 * this URI is within the update interval; otherwise it opens the minimal or the normal form.
 * Unhandled exceptions on the UI thread and elsewhere are shown in message boxes.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using QUAVADOR.MIRERO.Win32;
using System.IO;
using System.Text;

namespace Updater
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // These handlers are attached before parsing, so a switch value that fails to parse
            // below is still reported in a dialog.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            bool min = false;

            // Switches are matched case-insensitively; unknown arguments, including the executable
            // path, are ignored, and a repeated switch overwrites the earlier value.
            foreach (String arg in Environment.GetCommandLineArgs())
            {
                if (arg.Equals("/Min", StringComparison.OrdinalIgnoreCase))
                {
                    min = true;
                }
                else if (arg.StartsWith("/Uri:", StringComparison.OrdinalIgnoreCase))
                {
                    Resource.Uri = GetArg(arg);
                }
                else if (arg.StartsWith("/Version:", StringComparison.OrdinalIgnoreCase))
                {
                    Resource.OldVersion = Version.Parse(GetArg(arg));
                }
                else if (arg.StartsWith("/PID:", StringComparison.OrdinalIgnoreCase))
                {
                    Resource.PID = int.Parse(GetArg(arg));
                }
                else if (arg.StartsWith("/SleepTime:", StringComparison.OrdinalIgnoreCase))
                {
                    Resource.SleepTime = int.Parse(GetArg(arg));
                }
                else if (arg.StartsWith("/DestFileName:", StringComparison.OrdinalIgnoreCase))
                {
                    Resource.DestFileName = GetArg(arg);
                    // Giving a destination file name switches the mode to Replace; without it,
                    // ExeFormat keeps its default value, Run.
                    Resource.ExeFormat = Resource.FileFormat.Replace;
                }
                else if (arg.StartsWith("/UpdateInterval:", StringComparison.OrdinalIgnoreCase))
                {
                    // The interval is given in days and may be fractional, e.g.
                    // /UpdateInterval:0.5 gives 12 hours.
                    Resource.UpdateInterval = TimeSpan.FromDays(double.Parse(GetArg(arg)));
                }
            }

            if (string.IsNullOrEmpty(Resource.Uri) || Resource.OldVersion == null)
            {
                System.Diagnostics.Process.Start("mshta", "vbscript:msgbox(\"参数错误。\",vbSystemModal+vbCritical)(window.close)");
                return;
            }

            // The uppercase MD5 of the URI serves as the INI key, so each update source keeps its
            // own last-update time.
            Resource.UpdateHash = Resource.MD5(Resource.Uri, Encoding.UTF8);

            if (File.Exists("Updater.ini"))
            {
                StringBuilder sb = new StringBuilder(4096);
                // When no interval switch was given, the interval defaults to 7 days, but only
                // when the INI file exists.
                if (Resource.UpdateInterval == TimeSpan.Zero)
                    Resource.UpdateInterval = Resource.UpdateInterval.Add(TimeSpan.FromDays(7));
                try
                {
                    // If the stored text does not parse as a date, the exception is swallowed and
                    // the updater runs as if the interval had passed.
                    if (API.GetPrivateProfileStringW("LastUpdate", Resource.UpdateHash, "0", sb, sb.Capacity, Path.GetFullPath("Updater.ini")) > 0
                    && DateTime.Now - DateTime.Parse(sb.ToString()) < Resource.UpdateInterval)
                    {
                        // 更新时间未到，结束程序
                        return;
                    }
                }
                catch { }
            }

            if (min)
            {
                Application.Run(new FormMin());
            }
            else
            {
                Application.Run(new FormNormal());
            }
        }

        private static string GetArg(string arg)
        {
            // Splits at the first colon only, so a value containing colons stays whole: /Uri:a:b
            // gives a:b, while /Uri: gives an empty string.
            string[] str = arg.Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (str.Length == 2 && !string.IsNullOrEmpty(str[1]))
                return str[1];
            else
                return string.Empty;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.ExceptionObject.ToString(), "UnhandledException", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // When the runtime is terminating, the process exits with code -1 after the dialog
            // closes.
            if (e.IsTerminating) Environment.Exit(-1);
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // The dialog is shown, and the message loop keeps running afterwards.
            MessageBox.Show(e.Exception.ToString(), "ThreadException", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

/*
 * Appends timestamped entries to Log\Exception.Log, relative to the current working directory,
 * creating the Log folder on demand, and can show the same text in an error dialog. Exceptions and
 * plain messages share one file and one entry format.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace Updater
{
    public static class Log
    {
        internal static void WriteException(Exception ex, bool isShowMessage = false)
        {
            if (!Directory.Exists("Log")) Directory.CreateDirectory("Log");

            // Each entry is a separator line, then the time label with the formatted time, then
            // the full exception text including the stack trace, then a blank line.
            string LogInfo = string.Format("==================================================\r\n{0}{1}\r\n{2}\r\n\r\n",
                "时间：", QUAVADOR.MIRERO.Environment.GetLogFormatTime(), ex.ToString());
            File.AppendAllText("Log\\Exception.Log", LogInfo, Encoding.UTF8);

            if (isShowMessage)
            {
                App.MessageShow(null, ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }

        internal static void WriteMessage(string message, bool isShowMessage = false)
        {
            if (!Directory.Exists("Log")) Directory.CreateDirectory("Log");

            string LogInfo = string.Format("==================================================\r\n{0}{1}\r\n{2}\r\n\r\n",
                "时间：", QUAVADOR.MIRERO.Environment.GetLogFormatTime(), message);
            File.AppendAllText("Log\\Exception.Log", LogInfo, Encoding.UTF8);

            if (isShowMessage)
            {
                App.MessageShow(null, message, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }
    }
}

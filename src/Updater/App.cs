/*
 * Static helpers for ending the process, showing message boxes whose caption follows the icon, and
 * opening a URL in the first available browser from a fixed list. Both MessageShow overloads apply
 * the same caption rule, but one shows an ownerless box with the ServiceNotification option while
 * the other attaches the box to the given window. OpenUri builds its candidate list, fills one
 * slot from the registry, and stops at the first candidate that starts without an exception.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;

namespace Updater
{
    public static class App
    {
        /// <summary>
        /// 退出程序
        /// </summary>
        /// <param name="exitCode">退出代码</param>
        public static void Exit(int exitCode = 0)
        {
            // Sets ExitCode and also passes the code to Exit; Environment.Exit does not return, so
            // nothing after this call runs.
            Environment.ExitCode = exitCode;
            Environment.Exit(exitCode);
        }

        /// <summary>  
        /// 显示消息提示对话框  
        /// </summary>  
        /// <param name="text">提示信息</param>  
        /// <param name="buttons">按钮格式</param>  
        /// <param name="icon">图标格式</param>
        /// <param name="defaultButton">默认按钮</param>
        /// <returns>对话框返回值</returns>  
        public static DialogResult MessageShow(string text,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.Information,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            // Hand gets 错误 and Warning gets 警告; in MessageBoxIcon, Error and Stop share Hand's
            // value and Exclamation shares Warning's, so they map the same way, and every other
            // icon keeps 提示.
            var caption = "提示";
            switch (icon)
            {
                case MessageBoxIcon.Hand:
                    caption = "错误";
                    break;
                case MessageBoxIcon.Warning:
                    caption = "警告";
                    break;
            }
            // ServiceNotification shows the box on the active desktop without an owner window;
            // WinForms rejects this option when an owner is passed, so the owner overload leaves
            // it out.
            return MessageBox.Show(text, caption,
                buttons, icon, defaultButton, MessageBoxOptions.ServiceNotification);
        }

        /// <summary>  
        /// 显示消息提示对话框  
        /// </summary>  
        /// <param name="owner">所属窗口</param>  
        /// <param name="text">提示信息</param>  
        /// <param name="buttons">按钮格式</param>  
        /// <param name="icon">图标格式</param>  
        /// <param name="defaultButton">默认按钮</param>  
        /// <returns>对话框返回值</returns>  
        public static DialogResult MessageShow(IWin32Window owner, string text,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.Information,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            var caption = "提示";
            switch (icon)
            {
                case MessageBoxIcon.Hand:
                    caption = "错误";
                    break;
                case MessageBoxIcon.Warning:
                    caption = "警告";
                    break;
            }
            return MessageBox.Show(owner, text, caption, 
                buttons, icon, defaultButton);
        }

        /// <summary>
        /// 打开 Uri
        /// </summary>
        /// <param name="url">Uri</param>
        public static void OpenUri(string url)
        {
            // Arguments carries the URL for whichever program is chosen; only FileName changes
            // between attempts.
            var info = new ProcessStartInfo()
            {
                WindowStyle = ProcessWindowStyle.Maximized,
                Arguments = url
            };

            // Array order sets priority; the second slot starts empty and is filled only by the
            // registry lookup below, and while it stays empty File.Exists returns false for it, so
            // it is skipped.
            var browsers = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Google\Chrome\Application\chrome.exe",
                "",
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Internet Explorer\iexplore.exe",
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Internet Explorer\iexplore.exe"
            };

            // Follows CurrentVersion to that version's Main subkey and reads PathToExe; the slot
            // is set only when every step yields a non-blank value and the file exists.
            var regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Mozilla\Mozilla Firefox");
            if (regkey != null)
            {
                var version = regkey.GetValue("CurrentVersion", string.Empty).ToString();
                if (!string.IsNullOrWhiteSpace(version))
                {
                    regkey = regkey.OpenSubKey(version)?.OpenSubKey("Main");
                    if (regkey != null)
                    {
                        version = regkey.GetValue("PathToExe", string.Empty).ToString();
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            if (File.Exists(version))
                            {
                                browsers[1] = version;
                            }
                        }
                    }
                }
            }

            // A candidate whose start throws is logged and the next one is tried; the first
            // successful start ends the method. If none exists or all fail, the method returns
            // without opening anything and without telling the caller.
            foreach (var browser in browsers)
            {
                if (File.Exists(browser))
                {
                    info.FileName = browser;
                    try
                    {
                        // Waits at most half a second and ignores the result, so the method
                        // returns whether or not the started program has exited.
                        Process.Start(info).WaitForExit(500);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex, false);
                        continue;
                    }
                    return;
                }
            }
        }
    }
}

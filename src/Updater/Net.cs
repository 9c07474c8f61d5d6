/*
 * Sends HTTP requests and either returns the body as text or saves it to a file. HttpContent
 * builds a browser-like request and may write a form body. It then branches on the response
 * content type: HTML or JSON is read into a string, and anything else is streamed into a file
 * named after the URI's last segment, then reopened. HttpDownloadToFile copies a response into a
 * file the caller names and turns every exception into a false result, running system commands for
 * some failures first. The two methods share no state.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Configuration;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;

namespace Updater
{
    public static class Net
    {
        /// <summary>
        /// Returns either a string or an open FileStream, so callers must check the runtime type
        /// and dispose the stream. For example, ".../pkg.zip" served as application/zip produces a
        /// file "pkg.zip" in the working directory.
        /// </summary>
        public static object HttpContent(string uri, string method = "GET", string contentString = null, Encoding encoding = null)
        {
            // 提交请求
            string content = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            request.Headers.Add("Accept-Language", "zh-cn,zh;q=0.8,en-us;q=0.5,en;q=0.3");
            request.UserAgent = "Mozilla/5.0 (Windows NT 5.2; rv:12.0) Gecko/20100101 Firefox/12.0";
            request.Method = method;

            // A body is written only when the content is not blank, so whitespace-only content
            // sends no body and no ContentLength.
            if (!string.IsNullOrWhiteSpace(contentString))
            {
                byte[] bt;
                // With no encoding given, the body is ASCII-encoded, and Encoding.ASCII turns
                // every non-ASCII character into '?'.
                if (encoding == null) bt = Encoding.ASCII.GetBytes(contentString);
                else bt = encoding.GetBytes(contentString);
                // ContentLength has to be set before GetRequestStream is called, because the
                // length is fixed once the request stream is opened.
                request.ContentLength = bt.Length;
                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bt, 0, bt.Length);
                    reqStream.Close();
                }
            }

            // 获取回应
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // This is a substring match, so "text/html; charset=utf-8" also takes the text branch.
            if (response.ContentType.Contains("text/html") || response.ContentType.Contains("application/json"))
            {
                // Decoding uses the caller's encoding first, then the charset the response
                // declares, and then StreamReader's default UTF-8 detection.
                if (encoding == null)
                {
                    if (string.IsNullOrEmpty(response.CharacterSet))
                    {
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            content = sr.ReadToEnd();
                        }
                    }
                    else
                    {
                        using (var sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(response.CharacterSet)))
                        {
                            content = sr.ReadToEnd();
                        }
                    }
                }
                else
                {
                    using (var sr = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        content = sr.ReadToEnd();
                    }
                }
                response.Close();
                return content;
            }
            else
            {
                content = Path.GetFileName(uri);
                // The file goes in the current working directory and replaces any existing file.
                // FileShare.Read lets other readers open it while it is being written.
                using (var sr = new FileStream(content, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    using (var ss = response.GetResponseStream())
                    {
                        int n;
                        // Uses a 256 KB buffer, and each pass writes only the n bytes actually
                        // read.
                        byte[] bytes = new byte[1024 * 256];
                        while ((n = ss.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            sr.Write(bytes, 0, n);
                        }
                    }
                }
                response.Close();
                // The using block closed the written stream before this point, so the reopened
                // stream starts at position 0 and the caller owns it.
                return File.Open(content, FileMode.Open);
            }
        }

        /// <summary>
        /// 从HTTP地址下载文件
        /// </summary>
        /// <param name="url">下载链接</param>
        /// <param name="fileName">目标文件名</param>
        /// <param name="fileMode">文件打开模式</param>
        /// <param name="showMessage">遇到异常只通过Log提示</param>
        /// <returns></returns>
        public static bool HttpDownloadToFile(string url, string fileName, FileMode fileMode, bool showMessage = false)
        {
            try
            {
                // The target file is opened, and with Create or Truncate emptied, before the
                // request is sent.
                using (FileStream fileStream = new FileStream(fileName, fileMode))
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // ContentLength is -1 when the server sends no length, so only an explicit
                        // zero-length reply returns false. Replies of unknown length are still
                        // copied.
                        if (response.ContentLength == 0)
                        {
                            return false;
                        }

                        // 读取下载文件 写入临时目录
                        response.GetResponseStream().CopyTo(fileStream);
                    }
                }

                return true;
            }
            catch (SocketException ex)
            {
                // A direct socket failure runs a minimized "netsh winsock reset" and waits for it
                // to exit before logging and asking the user to restart.
                ProcessStartInfo processStart = new ProcessStartInfo("cmd.exe", "/C netsh winsock reset");
                processStart.WindowStyle = ProcessWindowStyle.Minimized;
                Process.Start(processStart).WaitForExit();

                Log.WriteException(ex, false);
                App.MessageShow(string.Format("{0}\r\n\r\n{1}", ex.Message, "请重启系统再打开此程序，如果重启后仍然有此错误，请联系客服解决。"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return false;
            }
            catch (ConfigurationErrorsException ex)
            {
                ProcessStartInfo processStart = new ProcessStartInfo("cmd.exe", "/C netsh winsock reset");
                processStart.WindowStyle = ProcessWindowStyle.Minimized;
                Process.Start(processStart).WaitForExit();

                Log.WriteException(ex, false);
                // Takes the same path as socket failures, but the message uses BareMessage, which
                // leaves out the configuration file name and line.
                App.MessageShow(string.Format("{0}\r\n\r\n{1}", ex.BareMessage, "请重启系统再打开此程序，如果重启后仍然有此错误，请联系客服解决。"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return false;
            }
            catch (WebException ex)
            {
                // Only a refused connection is handled specially. It opens the Internet Options
                // connection dialog, waits for it, and then shows a message about proxy settings.
                // Every other cause is logged with true, using the inner exception when there is
                // one.
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is SocketException)
                    {
                        SocketException socketException = ex.InnerException as SocketException;
                        if (socketException.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            ProcessStartInfo processStart = new ProcessStartInfo("rundll32.exe", "inetcpl.cpl LaunchConnectionDialog");
                            processStart.WindowStyle = ProcessWindowStyle.Hidden;
                            Process.Start(processStart).WaitForExit();

                            Log.WriteException(socketException, false);
                            App.MessageShow(string.Format("{0}\r\n{1}", "请检查或关闭任何翻墙软件及代理设置", socketException.Message), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                        }
                        else
                        {
                            Log.WriteException(socketException, true);
                        }
                    }
                    else
                    {
                        Log.WriteException(ex.InnerException, true);
                    }
                }
                else
                {
                    Log.WriteException(ex, true);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is logged with the caller's showMessage flag. Every path
                // except a completed copy returns false.
                Log.WriteException(ex, showMessage);
                return false;
            }
        }
    }
}

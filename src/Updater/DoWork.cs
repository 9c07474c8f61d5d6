/*
 * Downloads a file with the bundled downloader under aria2, extracts archives with an external
 * program, and replaces the running executable when a newer build is advertised. UpdateSelf drives
 * the other two: it reads an XML description, calls Download for its Uri, calls Unzip into
 * Resources/Updater, then hands the copy to a delayed CMD command and exits. Most paths are
 * relative and resolve against the current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Updater
{
    internal class DoWork
    {
        internal static string Download(string uri)
        {
            // The old log is deleted so that the last line read after the download belongs to this
            // run.
            if (!Directory.Exists("Log"))
                Directory.CreateDirectory("Log");

            if (File.Exists(Directory.GetCurrentDirectory() + "\\Log\\aria2c.log"))
                File.Delete(Directory.GetCurrentDirectory() + "\\Log\\aria2c.log");

            var info = new ProcessStartInfo
            {
                FileName = Environment.Is64BitOperatingSystem ? @"aria2\x64\aria2c.exe" : @"aria2\x86\aria2c.exe",
                Arguments = "\"" + (uri ?? string.Empty).Replace("\"", string.Empty) + "\"" + @" -s 2 -x 2 -d Resources -l Log/aria2c.log --log-level notice",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            var aria2 = Process.Start(info);
            aria2.WaitForExit();

            var lines = File.ReadAllLines("Log/aria2c.log", System.Text.Encoding.UTF8);
            // Example: a last line ending "Download complete: Resources/a.zip" splits in two, and
            // the trimmed second part becomes a full path under the current directory; without
            // that marker there is one part and the result is empty.
            var Datas = lines[lines.Length - 1].Split(new string[] { "Download complete:" }, 2, StringSplitOptions.RemoveEmptyEntries);
            return Datas.Length == 2 ? Path.GetFullPath(Datas[1].Trim()) : string.Empty;
        }
        
        internal static int Unzip(string filePath, string unzipDir)
        {
            // Runs the program at Resource.zip with the archive and target directory; the exit
            // code goes back to the caller, and UpdateSelf continues only on 0.
            var processInfo = new ProcessStartInfo(
                Resource.zip,
                string.Format("x \"{0}\" -o\"{1}\" -aoa"
                    , filePath
                    , unzipDir
                    ));
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            var pro = Process.Start(processInfo);
            pro.WaitForExit();
            return pro.ExitCode;
        }

        internal static void UpdateSelf()
        { 
            try
            {
                // With DTDs prohibited, a document containing a DOCTYPE makes the reader throw,
                // which the general catch logs.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
                XElement file;
                // The current ProductVersion is appended to the configured URI; the root element
                // must carry Version and Uri attributes, or the access throws and the general
                // catch logs it.
                using (var reader = XmlReader.Create(Properties.Settings.Default.UpdateSelfUri
                    + Resource.ProductVersion, settings))
                {
                    file = XElement.Load(reader);
                }
                // Version compares field by field as numbers, so 1.2.0 against 1.10.0 triggers an
                // update, whereas comparing them as text would not.
                if (Version.Parse(Resource.ProductVersion) < 
                    Version.Parse(file.Attribute("Version").Value))
                {
                    var f = Download(file.Attribute("Uri").Value);
                    if (!string.IsNullOrEmpty(f))
                    {
                        var d = "Resources/Updater";
                        // Clearing the folder first means the .exe search below sees only files
                        // from this archive.
                        if (Directory.Exists(d))
                            Directory.Delete(d, true);
                        if (Unzip(f, d) == 0)
                        {
                                File.Delete(f);
                            // Only top-level .exe files count; when there are several, the last
                            // entry returned is copied.
                            var files = Directory.GetFiles(d, "*.exe", SearchOption.TopDirectoryOnly);
                            if (files.Length > 0)
                            {
                                // CMD runs the ping before COPY, so the copy starts only after a
                                // short wait, by which time Environment.Exit below has ended this
                                // process and its executable can be overwritten.
                                var info = new ProcessStartInfo("CMD", string.Format(
                                    "/C Ping /n 2 /w 1000 1.1.1.1&COPY \"{0}\" \"{1}\" /Y", files[files.Length - 1],
                                    Process.GetCurrentProcess().MainModule.FileName));
                                info.WindowStyle = ProcessWindowStyle.Hidden;
                                Process.Start(info);
                                Environment.Exit(-2);
                            }
                        }
                    }
                }
            }
            catch (System.Net.WebException)
            {
                // WebException from the network calls reaches the caller; every other exception is
                // only logged and the method returns normally.
                throw;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, true);
            }
        }
    }
}

/*
 * Runs an update check on a worker thread behind a small marquee progress window: once the form is
 * shown, it reads an update descriptor, compares the advertised version with Resource.OldVersion,
 * downloads the new package, ends the process in Resource.PID, and then either launches the
 * package or copies it over Resource.DestFileName. Steps share state only through static members
 * of Resource, so GetUpdateInfo must fill NewVersion and NewFileUri before the comparison.
 * Archives are unpacked into a folder under Resources and an exe found there is used instead. When
 * the worker reaches its end, or fails with a WebException, the current time is stored under
 * LastUpdate in Updater.ini, keyed by Resource.UpdateHash. The application exits once the worker
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using System.Xml.Linq;
using QUAVADOR.MIRERO.Win32;

namespace Updater
{
    /// <summary>检查更新窗口(后台下载更新）(简版)。必须使用UI线程创建</summary>
    public class FormMin : Form
    {
        /// <summary>
        /// Shows a marquee while the worker runs; on error it is switched to a full block bar.
        /// </summary>
        ProgressBar progressBar1;
        System.ComponentModel.BackgroundWorker backgroundWorker1;
        System.ComponentModel.IContainer components = null;
        /// <summary>检查更新窗口(后台下载更新）(简版)。必须使用UI线程创建</summary>
        public FormMin()
        {
            InitializeComponent();
        }

        private void FormMin_Load(object sender, EventArgs e)
        {
            Text += ProductVersion;
        }

        private void FormMin_Shown(object sender, EventArgs e)
        {
            // The worker starts from Shown rather than Load, so the window is already visible
            // before any network work begins.
            backgroundWorker1.RunWorkerAsync();
        }

        #region 使用线程处理下载、下载完成替换文件

        /// <summary>
        /// An exception thrown here reaches RunWorkerCompleted as e.Error; every early return skips
        /// the Updater.ini write at the end.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Resource.ProductVersion = ProductVersion;
            DoWork.UpdateSelf();
            GetUpdateInfo();
            // If no newer version is advertised, control goes straight to the Updater.ini write,
            // so an up-to-date check is still recorded.
            if(Resource.NewVersion > Resource.OldVersion)
            {
                Resource.FilePath = DoWork.Download(Resource.NewFileUri);
                // An empty path means no file was obtained, so nothing is replaced or recorded.
                if(string.IsNullOrEmpty(Resource.FilePath))
                {
                    return;
                }
                if(Resource.PID > 0)
                {
                    try
                    {
                        var p = Process.GetProcessById(Resource.PID);
                        if(p != null) p.Kill();
                    }
                    catch { }// 不是正在运行的进程，ID无效
                }// 干掉当前正在运行的进程，防止文件被锁
                // In Run mode the package is executed as an installer; otherwise it is copied over
                // the destination file.
                if(Resource.ExeFormat == Resource.FileFormat.Run)
                {
                    if(File.Exists(Resource.FilePath))
                    {
                        // The extension test ignores case, so a name ending in ".ZIP" is unpacked
                        // too.
                        if(Path.GetExtension(Resource.FilePath).Equals(".zip", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(Resource.FilePath).Equals(".7z", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(Resource.FilePath).Equals(".rar", StringComparison.OrdinalIgnoreCase))
                        {
                            // For a download named pkg.zip this gives "Resources/pkg", relative to
                            // the current directory; the old folder is removed first so stale exes
                            // cannot be picked.
                            string dir = @"Resources/" + Path.GetFileNameWithoutExtension(Resource.FilePath);
                            if(Directory.Exists(dir)) Directory.Delete(dir, true);
                            if(DoWork.Unzip(Resource.FilePath, dir) == 0)
                            {
                                // The archive is deleted only after Unzip reports success with 0.
                                File.Delete(Resource.FilePath);
                                string[] files = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                                // The Run branch takes the last exe that GetFiles lists, while the
                                // copy branch below takes the first.
                                if(files.Length > 0) Resource.FilePath = files[files.Length - 1];
                                else
                                {
                                    return;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }// 先解压缩
                        // Application.Exit returns to this method, so the Updater.ini write below
                        // still runs after the launch.
                        Process.Start(Resource.FilePath);
                        Application.Exit();
                    }
                    else
                    {
                        return;
                    }// 运行EXE
                }
                else
                {
                    if(File.Exists(Resource.FilePath))
                    {
                        if(Path.GetExtension(Resource.FilePath).Equals(".zip", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(Resource.FilePath).Equals(".7z", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(Resource.FilePath).Equals(".rar", StringComparison.OrdinalIgnoreCase))
                        {
                            string dir = @"Resources/" + Path.GetFileNameWithoutExtension(Resource.FilePath);
                            // Unlike the Run branch, an existing folder is not cleared here and
                            // the archive is kept.
                            if(DoWork.Unzip(Resource.FilePath, dir) == 0)
                            {
                                string[] files = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                                if(files.Length > 0) Resource.FilePath = files[0];
                                else
                                {
                                    return;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }// 先解压缩
                        // Overwrite is true, so an existing DestFileName is replaced.
                        File.Copy(Resource.FilePath, Resource.DestFileName, true);
                    }
                    else
                    {
                        return;
                    }// 覆盖目标文件
                }// 替换文件
            }

            // 写入文件
            if(!File.Exists("Updater.ini")) File.AppendAllText("Updater.ini", "", Encoding.Unicode);
            API.WritePrivateProfileStringW("LastUpdate", Resource.UpdateHash, QUAVADOR.MIRERO.Environment.GetShortTime(), Path.GetFullPath("Updater.ini"));
        }

        /// <summary>
        /// Picks the descriptor format from the extension of Resource.Uri, or else by sniffing the
        /// downloaded text, then fills Resource.NewVersion and Resource.NewFileUri.
        /// </summary>
        private void GetUpdateInfo()
        {
            // GetTempFileName creates an empty file; it is deleted at the end only if no exception
            // is thrown before then.
            string temp = Path.GetTempFileName();
            string extension = Path.GetExtension(Resource.Uri);
            // For .xml nothing is downloaded here; the XML branch below reads Resource.Uri
            // directly.
            if(extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)) Resource.GetFormat = Resource.InfoFormat.Xml;
            else if(extension.Equals(".ini", StringComparison.OrdinalIgnoreCase))
            {
                Resource.GetFormat = Resource.InfoFormat.Ini;
                // A failed INI download throws WebException, which RunWorkerCompleted still
                // records as a completed check.
                if(!Net.HttpDownloadToFile(Resource.Uri, temp, FileMode.Create, false)) throw new WebException("下载更新信息失败。");
            }
            else if(extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                Resource.GetFormat = Resource.InfoFormat.Json;
                Net.HttpDownloadToFile(Resource.Uri, temp, FileMode.Create, false);
            }
            else if(Net.HttpDownloadToFile(Resource.Uri, temp, FileMode.Create, false))
            {
                string text = File.ReadAllText(temp);
                // Sniffing looks for an XML declaration, a JSON object start or an INI section
                // bracket; if none matches, GetFormat keeps whatever value it already had.
                if(text.StartsWith("<?xml version=\"1.0\" encoding=", StringComparison.OrdinalIgnoreCase)) Resource.GetFormat = Resource.InfoFormat.Xml;
                else if(text.StartsWith("{\"", StringComparison.OrdinalIgnoreCase)) Resource.GetFormat = Resource.InfoFormat.Json;
                else if(text.StartsWith("[", StringComparison.OrdinalIgnoreCase)) Resource.GetFormat = Resource.InfoFormat.Ini;
            }
            if(Resource.GetFormat == Resource.InfoFormat.Xml)
            {
                XElement x;
                // DTDs are prohibited and no resolver is set, so no external entities are fetched
                // while loading.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using(var reader = XmlReader.Create(Resource.Uri, settings)) x = XElement.Load(reader);
                Resource.NewVersion = Version.Parse(x.Attribute("Version").Value);
                // The file Uri is taken from an attribute if present, otherwise from a child
                // element.
                if(x.Attribute("Uri") != null) Resource.NewFileUri = x.Attribute("Uri").Value;
                else Resource.NewFileUri = x.Element("Uri").Value;
            }
            else if(Resource.GetFormat == Resource.InfoFormat.Json)
            {
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(temp));
                // Version must be a string in the JSON; a malformed value makes Version.Parse
                // throw and ends the worker with an error.
                Resource.NewVersion = Version.Parse((string)json["Version"]);
                Resource.NewFileUri = (string)json["Uri"];
            }
            else if(Resource.GetFormat == Resource.InfoFormat.Ini)
            {
                var sb = new StringBuilder(4096);
                if(API.GetPrivateProfileStringW("Update", "Version", "0.0.0.0", sb, sb.Capacity, temp) > 0) Resource.NewVersion = Version.Parse(sb.ToString());
                // A missing Uri returns 0 for the empty default, so NewFileUri keeps its previous
                // value.
                if(API.GetPrivateProfileStringW("Update", "Uri", "", sb, sb.Capacity, temp) > 0) Resource.NewFileUri = sb.ToString();
            }
            File.Delete(temp);
        }

        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs on the UI thread. A WebException still stamps Updater.ini so the failed check is
        /// recorded; other errors are only shown. The application exits in every case.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if(e.Error != null)
            {
                if(e.Error is WebException)
                {
                    if(!File.Exists("Updater.ini")) File.AppendAllText("Updater.ini", "", Encoding.Unicode);
                    API.WritePrivateProfileStringW("LastUpdate", Resource.UpdateHash, QUAVADOR.MIRERO.Environment.GetShortTime(), Path.GetFullPath("Updater.ini"));
                }
                progressBar1.Style = ProgressBarStyle.Blocks;
                progressBar1.Value = 100;
                // The message shows the descriptor Uri and the full exception text.
                MessageBox.Show(Resource.Uri + "\r\n" + e.Error.ToString(), "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Application.Exit();
        }
        #endregion

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.progressBar1.Location = new System.Drawing.Point(0, 0);
            this.progressBar1.MarqueeAnimationSpeed = 50;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(284, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // FormMin
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(284, 23);
            this.Controls.Add(this.progressBar1);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (134)));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "FormMin";
            this.Text = "检查更新 - ";
            this.Load += new System.EventHandler(this.FormMin_Load);
            this.Shown += new System.EventHandler(this.FormMin_Shown);
            this.ResumeLayout(false);

        }
        #endregion

        #endregion
    }
}

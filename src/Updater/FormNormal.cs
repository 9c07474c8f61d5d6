/*
 * Runs an update check in a window: once the form is shown, a background worker reads update info
 * from Resource.Uri as XML, JSON or INI and compares the version it finds with
 * Resource.OldVersion. When the new version is higher, it downloads the file, ends process
 * Resource.PID, then either starts the file or copies it over Resource.DestFileName, unpacking
 * .zip, .7z or .rar archives first. All state passes through the static Resource class, so
 * GetUpdateInfo must fill NewVersion and NewFileUri before the compare and download. The worker
 * reports text by progress code, -1 for a plain line and -2 for a red line. The form exits on
 * normal completion but stays open to show an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using QUAVADOR.MIRERO.Win32;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Net;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Updater
{
    public class FormNormal : Form
    {
        private ProgressBar progressBar1;
        private RichTextBox richTextBox1;
        private Label label1;
        private BackgroundWorker backgroundWorker1;

        #region 自动生成的代码

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(12, 330);
            this.progressBar1.MarqueeAnimationSpeed = 50;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(554, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 0;
            // 
            // richTextBox1
            // 
            this.richTextBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBox1.Location = new System.Drawing.Point(12, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(600, 305);
            this.richTextBox1.TabIndex = 1;
            this.richTextBox1.Text = "";
            this.richTextBox1.WordWrap = false;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(572, 333);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(24, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "0%";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // FormNormal
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(624, 361);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.progressBar1);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.KeyPreview = true;
            this.Name = "FormNormal";
            this.Text = "检查更新 - ";
            this.Load += new System.EventHandler(this.FormNormal_Load);
            this.Shown += new System.EventHandler(this.FormNormal_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        public FormNormal()
        {
            InitializeComponent();
        }

        #region 自动添加的事件
        private void FormNormal_Load(object sender, EventArgs e)
        {
            // The caption starts as "检查更新 - ", so the product version is appended after it.
            this.Text += ProductVersion;
        }

        private void FormNormal_Shown(object sender, EventArgs e)
        {
            // The worker starts only after the window is visible, so the first progress lines have
            // a visible log to land in.
            this.backgroundWorker1.RunWorkerAsync();
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // The form's ProductVersion is copied into the shared Resource state before the first
            // DoWork call runs.
            Resource.ProductVersion = ProductVersion;

            DoWork.UpdateSelf();
            this.backgroundWorker1.ReportProgress(-1, "获取更新信息。。。");

            GetUpdateInfo();

            // Equal versions also count as up to date, so nothing is downloaded when the version
            // is unchanged.
            if (Resource.NewVersion <= Resource.OldVersion)
            {
                if (!System.IO.File.Exists("Updater.ini"))
                    System.IO.File.AppendAllText("Updater.ini", "", Encoding.Unicode);

                // The check time is stored under key Resource.UpdateHash in section LastUpdate of
                // Updater.ini in the working directory. An empty Unicode file is created first so
                // the profile API keeps writing UTF-16.
                API.WritePrivateProfileStringW("LastUpdate", Resource.UpdateHash, QUAVADOR.MIRERO.Environment.GetShortTime(), Path.GetFullPath("Updater.ini"));

                this.backgroundWorker1.ReportProgress(-1, "当前版本已经是最新版，不需要更新。");
                return;
            }

            this.backgroundWorker1.ReportProgress(-1, "下载更新文件。。。");
            // Download signals failure with a null or empty path, which the next check catches.
            Resource.FilePath = DoWork.Download(Resource.NewFileUri);

            if (string.IsNullOrEmpty(Resource.FilePath))
            {
                this.backgroundWorker1.ReportProgress(-2, "下载文件失败，请重新检查更新。");
                // A failed run still finishes without an error, so RunWorkerCompleted exits the
                // program. The pause keeps the red message on screen first, but only when
                // SleepTime is at least 100 ms.
                if (Resource.SleepTime >= 100) Thread.Sleep(Resource.SleepTime);
                return;
            }

            this.backgroundWorker1.ReportProgress(-1, "结束程序。。。");
            // Exceptions are swallowed here; for example, GetProcessById throws when the process
            // has already exited, and the update simply continues.
            if (Resource.PID > 0)
            {
                try
                {
                    var pro = Process.GetProcessById(Resource.PID);
                    if (pro != null) pro.Kill();
                }
                catch { }
            }

            this.backgroundWorker1.ReportProgress(-1, "开始更新。。。");
            // In Run mode, the downloaded file or an unpacked exe is started. In any other mode,
            // it is copied over Resource.DestFileName.
            if (Resource.ExeFormat == Resource.FileFormat.Run)
            {
                string dir;

                if (File.Exists(Resource.FilePath))
                {
                    if (Path.GetExtension(Resource.FilePath).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(Resource.FilePath).Equals(".7z", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(Resource.FilePath).Equals(".rar", StringComparison.OrdinalIgnoreCase))
                    {
                        // Archives unpack to Resources/ plus the file name without its extension.
                        // For example, Resources/app.zip goes to Resources/Resources/app when the
                        // path is relative.
                        dir = "Resources/" + Path.GetFileNameWithoutExtension(Resource.FilePath);
                        if (Directory.Exists(dir))
                            Directory.Delete(dir, true);

                        // Only a return value of 0 from Unzip is treated as success.
                        if (DoWork.Unzip(Resource.FilePath, dir) == 0)
                        {
                            File.Delete(Resource.FilePath);
                            var files = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                            // Only the unpack folder's top level is searched. Of several exe
                            // files, the last one returned is started.
                            if (files.Length > 0) Resource.FilePath = files.Last();
                            else
                            {
                                this.backgroundWorker1.ReportProgress(-2, "未找到有效的更新文件，请重新检查更新。");
                                if (Resource.SleepTime >= 100) Thread.Sleep(Resource.SleepTime);
                                return;
                            }
                        }
                        else
                        {
                            this.backgroundWorker1.ReportProgress(-2, "解压文件失败，请重新检查更新。");
                            if (Resource.SleepTime >= 100) Thread.Sleep(Resource.SleepTime);
                            return;
                        }
                    }

                    Process.Start(Resource.FilePath);
                }
                else
                {
                    this.backgroundWorker1.ReportProgress(-2, "更新文件未找到，请重新检查更新。");
                    if (Resource.SleepTime >= 100) Thread.Sleep(Resource.SleepTime);
                    return;
                }
            }
            else
            {
                if (File.Exists(Resource.FilePath))
                {
                    if (Path.GetExtension(Resource.FilePath).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(Resource.FilePath).Equals(".7z", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(Resource.FilePath).Equals(".rar", StringComparison.OrdinalIgnoreCase))
                    {
                        // This branch unpacks over any existing folder without deleting it, keeps
                        // the archive, and takes the first exe found.
                        string dir = "Resources/" + Path.GetFileNameWithoutExtension(Resource.FilePath);
                        if (DoWork.Unzip(Resource.FilePath, dir) == 0)
                        {
                            var files = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                            if (files.Length > 0) Resource.FilePath = files.First();
                            else
                            {
                                this.backgroundWorker1.ReportProgress(-2, "未找到有效的更新文件，请重新检查更新。");
                                if (Resource.SleepTime >= 100) Thread.Sleep(Resource.SleepTime);
                                return;
                            }
                        }
                        else
                        {
                            this.backgroundWorker1.ReportProgress(-2, "解压文件失败，请重新检查更新。");
                            if (Resource.SleepTime >= 100) Thread.Sleep(Resource.SleepTime);
                            return;
                        }
                    }

                    // The overwrite flag lets the copy replace an existing destination file.
                    File.Copy(Resource.FilePath, Resource.DestFileName, true);
                }
                else
                {
                    this.backgroundWorker1.ReportProgress(-2, "更新文件未找到，请重新检查更新。");
                    if (Resource.SleepTime >= 100) Thread.Sleep(Resource.SleepTime);
                    return;
                }
            }

            // A successful update records the same LastUpdate time stamp as the up-to-date path.
            if (!System.IO.File.Exists("Updater.ini"))
                System.IO.File.AppendAllText("Updater.ini", "", Encoding.Unicode);

            API.WritePrivateProfileStringW("LastUpdate", Resource.UpdateHash, QUAVADOR.MIRERO.Environment.GetShortTime(), Path.GetFullPath("Updater.ini"));

            this.backgroundWorker1.ReportProgress(-1, "更新完成。");
        }

        private void GetUpdateInfo()
        {
            // The temp file is removed at the end only when no exception escapes first.
            var file = Path.GetTempFileName();
            var ext = Path.GetExtension(Resource.Uri);
            // A .xml extension sets the format without downloading, since the XML branch below
            // loads Resource.Uri directly.
            if (ext.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                Resource.GetFormat = Resource.InfoFormat.Xml;
            else if (ext.Equals(".ini", StringComparison.OrdinalIgnoreCase))
            {
                Resource.GetFormat = Resource.InfoFormat.Ini;
                if (!Net.HttpDownloadToFile(Resource.Uri, file, FileMode.Create, false))
                    throw new WebException("下载更新信息失败。");
            }
            else if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                Resource.GetFormat = Resource.InfoFormat.Json;
                Net.HttpDownloadToFile(Resource.Uri, file, FileMode.Create, false);
            }
            else
            {
                // With an unknown extension, the format is sniffed from the downloaded text: an
                // XML declaration, a leading {" or a leading [. If the download fails or nothing
                // matches, GetFormat keeps whatever value it already had.
                if (Net.HttpDownloadToFile(Resource.Uri, file, FileMode.Create, false))
                {
                    var str = File.ReadAllText(file);
                    if (str.StartsWith("<?xml version=\"1.0\" encoding=", StringComparison.OrdinalIgnoreCase))
                        Resource.GetFormat = Resource.InfoFormat.Xml;
                    else if (str.StartsWith("{\"", StringComparison.OrdinalIgnoreCase))
                        Resource.GetFormat = Resource.InfoFormat.Json;
                    else if (str.StartsWith("[", StringComparison.OrdinalIgnoreCase))
                        Resource.GetFormat = Resource.InfoFormat.Ini;
                }
            }
            this.backgroundWorker1.ReportProgress(-1, "读取更新内容。。。");

            if (Resource.GetFormat == Resource.InfoFormat.Xml)
            {
                XElement v = XElement.Load(Resource.Uri);
                // A missing Version attribute or an unparsable value throws here, and
                // RunWorkerCompleted reports it as an error.
                Resource.NewVersion = Version.Parse(v.Attribute("Version").Value);
                // The download address may be an Uri attribute or, failing that, an Uri child
                // element.
                if (v.Attribute("Uri") != null)
                    Resource.NewFileUri = v.Attribute("Uri").Value;
                else
                    Resource.NewFileUri = v.Element("Uri").Value;
            }
            else if (Resource.GetFormat == Resource.InfoFormat.Json)
            {
                // The JSON is read as a flat dictionary, and both keys must exist and hold
                // strings, or the lookup or cast throws.
                var v = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                Resource.NewVersion = Version.Parse((string)v["Version"]);
                Resource.NewFileUri = (string)v["Uri"];
            }
            else if (Resource.GetFormat == Resource.InfoFormat.Ini)
            {
                var sb = new StringBuilder(4096);
                if (API.GetPrivateProfileStringW("Update", "Version", "0.0.0.0",
                    sb, sb.Capacity, file) > 0)
                    Resource.NewVersion = Version.Parse(sb.ToString());
                if (API.GetPrivateProfileStringW("Update", "Uri", "",
                    sb, sb.Capacity, file) > 0)
                    Resource.NewFileUri = sb.ToString();
            }
            File.Delete(file);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A line break is added first, so each message starts on its own line and the new last
            // line is empty for AppendLog to fill.
            if (richTextBox1.Text.Length > 0) richTextBox1.AppendText("\r\n");
            if (e.ProgressPercentage == -1)
            {
                richTextBox1.AppendText(e.UserState.ToString());
            }
            else if (e.ProgressPercentage == -2)
            {
                AppendLog(e.UserState.ToString(), Color.Red);
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only an exception escaping DoWork keeps the window open. Every other outcome,
            // including the -2 failure paths, ends the application.
            if (e.Error != null)
            {
                // A WebException, such as a failed INI download, still records the LastUpdate time
                // stamp.
                if (e.Error is WebException)
                {
                    if (!System.IO.File.Exists("Updater.ini"))
                        System.IO.File.AppendAllText("Updater.ini", "", Encoding.Unicode);

                    API.WritePrivateProfileStringW("LastUpdate", Resource.UpdateHash, QUAVADOR.MIRERO.Environment.GetShortTime(), Path.GetFullPath("Updater.ini"));
                }

                if (richTextBox1.Text.Length > 0) richTextBox1.AppendText("\r\n");
                this.AppendLog(Resource.Uri + "\r\n" + e.Error.ToString() + "\r\n", Color.Red);

                // The marquee changes to a full solid bar so the user can see the process has
                // stopped.
                progressBar1.Style = ProgressBarStyle.Blocks;
                progressBar1.Value = 100;
                label1.Text = "100%";
            }
            else
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Writes text in the given color by selecting the whole last line and replacing it.
        /// Callers add "\r\n" first, so that line is empty and the text is effectively appended.
        /// </summary>
        private void AppendLog(string text, Color color)
        {
            // A RichTextBox with no text has no lines, so the selection is left as it is.
            if (richTextBox1.Lines.Length >= 1)
            {
                richTextBox1.SelectionStart =
                    richTextBox1.GetFirstCharIndexFromLine(richTextBox1.Lines.Length - 1);
                richTextBox1.SelectionLength =
                    richTextBox1.Lines[richTextBox1.Lines.Length - 1].Length;
            }
            // The color is set before SelectedText so it applies to the inserted text.
            richTextBox1.SelectionColor = color;
            richTextBox1.SelectedText = text;
        }
        #endregion
    }
}

/*
 * Shows an upgrade prompt, downloads the installer named by the upgrade URL into the TEMP folder
 * on a background HTTP callback, reports progress to the UI thread, then launches the installer
 * and ends this process. The upgrade button starts the chain: ButtonClick builds a DownloadModel
 * whose callback drives the progress bar, DownloadFileData sends the request, and AsyncComplete
 * streams the body to disk and raises the callback. The 100% report triggers RunUpdate.
 * applicationFile is shared by these steps and is set in ButtonClick before any path is built from
 * it. An UpType of 1 makes the upgrade mandatory: cancel is hidden and closing the window exits
 * the process.
 */
namespace EvriNor.ui
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Windows;
    using IxlaNia;
    using IxlaNia.http;

    /// <summary>
    /// UIUpgrade.xaml 的交互逻辑
    /// </summary>
    public partial class UIUpgrade : Window
    {
        private readonly UpgradeInfo upgradeInfo;
        /// <summary>
        /// Holds the last segment of UpUrl; RemoveSetupFile and RunUpdate rebuild the TEMP path
        /// from it.
        /// </summary>
        private string applicationFile;//安装程序文件名

        public UIUpgrade()
        {
            InitializeComponent();
        }

        public UIUpgrade(UpgradeInfo info)
        {
            InitializeComponent();
            upgradeInfo = info;
            upLab.Text = info.UpDesc;
            // With UpType 1 the user can only upgrade; Window_Closing also exits the process in
            // that case.
            if (info.UpType == 1)
            {
                btCancel.Visibility = Visibility.Hidden;
            }
        }

        //按钮响应
        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender == btUpgrade)
            {
                btUpgrade.Visibility = Visibility.Hidden;
                btCancel.Visibility = Visibility.Hidden;   //隐藏取消按钮
                jinduLab.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Visible;//显示进度条

                // For a URL ending in "/pkg/setup.exe" this yields "setup.exe"; with no '/' at
                // all, LastIndexOf returns -1, so the whole URL is used.
                applicationFile = upgradeInfo.UpUrl.Substring(upgradeInfo.UpUrl.LastIndexOf('/') + 1);
                string filename = GetTempFolder() + "\\" + applicationFile;//生成本地的文件名
                DownloadModel model = new DownloadModel()
                {
                    FileName = filename,
                    DownAction = new Action<int, int>((a, b) =>
                    {
                        // DownAction is raised from the HTTP callback thread, so UI changes are
                        // posted to the Dispatcher; b is the percentage, and reaching 100 starts
                        // the installer.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            jinduLab.Content = "正在下载 " + b + "%";
                            progressBar.Value = b;
                            if (b == 100) RunUpdate();
                        }));
                    })
                };
                DownloadFileData(model);
            }
            if (sender == btCancel)
            {
                // Cancel is hidden when UpType is 1, so closing here never hits the exit in
                // Window_Closing.
                Close();
                //从启动窗口打开时显示登录界面，从主界面打开时只关闭
                (Owner as UISplash)?.ShowLogin();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing a mandatory-upgrade window by any means, including the title bar, ends the
            // whole application.
            if (upgradeInfo.UpType == 1) Environment.Exit(0);
        }

        //下载文件
        private void DownloadFileData(DownloadModel model)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(upgradeInfo.UpUrl);
            model.Req = req;
            // Returns at once; AsyncComplete runs later with the model as state, which carries the
            // request back so the response can be ended.
            req.BeginGetResponse(AsyncComplete, model);
        }
        //filename:本地的文件名  action:每下载一次的Action  int,文件大小  int:下载进度
        public void DownloadFileData(string filename, Action<int, int> action)
        {
            try
            {
                // Deletes any earlier copy of the installer, using the path built from
                // applicationFile.
                RemoveSetupFile();//删除安装文件
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(upgradeInfo.UpUrl);
                DownloadModel model = new DownloadModel() { FileName = filename, DownAction = action };
                model.Req = req;
                req.BeginGetResponse(AsyncComplete, model);
            }
            catch (Exception)
            {
                // Only failures while creating or sending the request land here; response and
                // stream errors are handled in AsyncComplete.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (MessageBox.Show(this, "升级包下载失败,请退出重试", "升级失败!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK) == MessageBoxResult.OK)
                    {
                        Environment.Exit(0);
                    }
                }));
            }
        }
        /// <summary>
        /// 异步下载完成
        /// </summary>
        /// <param name="asyncResult"></param>
        private  void AsyncComplete(IAsyncResult asyncResult)
        {
            DownloadModel model = (DownloadModel)asyncResult.AsyncState;
            try
            {
                HttpWebResponse response = model.Req.EndGetResponse(asyncResult) as HttpWebResponse;
                // ContentLength is -1 when the server sends no length, which suppresses the
                // in-loop progress reports.
                long denominator = response.ContentLength,//响应的大小
                    numerator = 0;//当前的进度
                float progress;//进度值
                using (System.IO.Stream httpResStream = response.GetResponseStream())
                using (System.IO.Stream localStream = new System.IO.FileStream(model.FileName, System.IO.FileMode.Create))
                {
                    byte[] bytes = new byte[1024];
                    int bytesRead = httpResStream.Read(bytes, 0, bytes.Length);
                    //循环下载
                    while (bytesRead > 0)
                    {
                        numerator = bytesRead + numerator;
                        localStream.Write(bytes, 0, bytesRead);
                        bytesRead = httpResStream.Read(bytes, 0, bytes.Length);
                        //定时的返回当前进度；大小未知(-1)时不报，100 在文件关闭后才报
                        progress = (float)numerator / denominator * 100;
                        // With ContentLength 2048, the first pass reads 1024, sees more data and
                        // reports (2048, 50); the second pass reads 0 and reports nothing.
                        if (bytesRead > 0 && denominator > 0) model.DownAction((int)denominator, (int)progress);
                    }
                    localStream.Close();
                    httpResStream.Close();
                }
                // Runs after both streams are disposed, so the file is complete before RunUpdate
                // opens it; the first argument here is bytes received rather than ContentLength.
                model.DownAction((int)numerator, 100);
            }
            catch (Exception)
            {
                // Shown on the UI thread because this callback runs on a worker thread; pressing
                // OK terminates the application.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (MessageBox.Show(this, "升级包下载失败,请退出重试", "升级失败!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK) == MessageBoxResult.OK)
                    {
                        Environment.Exit(0);
                    }
                }));
            }
        }

        private string GetTempFolder()
        {
            // Resolves the TEMP environment variable to a full path; the installer is saved and
            // run from here.
            DirectoryInfo di = new DirectoryInfo(Environment.GetEnvironmentVariable("TEMP"));
            return di.FullName;
        }
        //清除安装文件
        private void RemoveSetupFile()
        {
            // Any failure to check or delete is ignored so the download still goes ahead.
            try
            {
                DirectoryInfo di = new DirectoryInfo(Environment.GetEnvironmentVariable("TEMP"));
                string tempPath = di.FullName;
                if (System.IO.File.Exists(tempPath + "\\" + applicationFile))
                    System.IO.File.Delete(tempPath + "\\" + applicationFile);
            }
            catch { }
        }

        //执行升级过程
        private void RunUpdate()
        {
            try
            {
                Process[] prs = Process.GetProcesses();
                for (int i = 0; i < prs.Length; i++)
                {
                    Process pr = prs[i];
                    // Only the entry for this process matches; pr is the handle killed once the
                    // installer is running.
                    if (pr.Id == Environment.ProcessId)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Process p = new Process
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    FileName = GetTempFolder() + "\\" + applicationFile,
                                    WorkingDirectory = GetTempFolder(),
                                    UseShellExecute = true,
                                    CreateNoWindow = true,
                                    WindowStyle = ProcessWindowStyle.Normal
                                }
                            };
                            // UseShellExecute lets the shell open the downloaded file from the
                            // TEMP working directory.
                            p.Start();
                            AccelTools.Delay(100);
                            // Ends this application right after the installer is launched and
                            // AccelTools.Delay(100) returns.
                            pr.Kill();
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports errors from listing the processes; this process stays alive in that
                // case.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(this, ex.Message);
                }));
            }
        }
    }
}

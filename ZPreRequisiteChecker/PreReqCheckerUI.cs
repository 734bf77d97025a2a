/*
 * Detects WinPcap by asking it for network devices, treating any exception as absence. If it is
 * absent, an installer runs on a background thread while the form reports into a text log, a
 * status label and a progress bar. The constructor does the first check on the UI thread, creates
 * the window handle and starts Run; Run installs if needed, then raises Done. The installer's
 * fetch and install events feed three UI helpers, each of which re-dispatches itself through
 * Invoke when called off the UI thread. The installed flag is written by both threads and read
 * through Installed once Done fires.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using IzIFenrisIzI;
using IzIFenrisIzI.Installers;
using ZWinPcap;
using Microsoft.Win32;



namespace ZPreRequisiteChecker
{
    public partial class PreReqCheckerUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Read by the caller after Done to decide success; written by the constructor and by the
        /// install-succeeded handler.
        /// </summary>
        public bool Installed
        {
            get { return installed; }
            set { installed = value; }
        }



        private delegate void AppendRichBoxText(string txt);
        private delegate void SetStatusLabelText(string txt);
        private delegate void UpdateProgressBar(int cur, int min, int max);

        private bool installed = false;
        public event EventHandler<EventArgs> Done;
        Thread checkerThread;

        public PreReqCheckerUI()
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();
            // Run checks Done for null, and this handler is attached before the thread starts, so
            // that check passes. Program attaches its own handler only after the constructor
            // returns.
            Done += new EventHandler<EventArgs>(PreReqCheckerUI_Done);
            // No handle exists yet, so InvokeRequired is false and these messages are appended
            // directly to the text box.
            AppendTextCallBack(@"Checking for WinPcap");
            try
            {
                // The result is discarded: a call that returns means WinPcap works, and any
                // exception means it is missing.
                Winpcap.GetNetworkDevices();
                AppendTextCallBack(@"WinPcap is already installed on your machine");
                installed = true;
            }
            catch (Exception)
            {
                AppendTextCallBack(@"WinPcap is not installed on your machine");
                installed = false;
            }
            // The window handle is created here, on the UI thread, so that the checker thread's
            // updates are marshalled through Invoke from the start.
            CreateHandle();
            checkerThread = new Thread(this.Run);
            // As a background thread it does not keep the process alive once the UI thread ends.
            checkerThread.IsBackground = true;
            checkerThread.Start();
        }
        void PreReqCheckerUI_Done(object sender, EventArgs e)
        {

        }
        void Run()
        {
            // Waits 5 × 20 ms = 100 ms before the first UI update from this thread. Those updates
            // go through Invoke, which needs the window handle that the constructor created.
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(20);
            }
            try
            {
                
                // Install is called on this thread, so the finish messages below come only after
                // Install returns.
                if (!installed)
                {
                    AppendTextCallBack(@"Fetching WinPcap");
                    WinPcapInstaller wpi = new WinPcapInstaller();
                    wpi.FetchFailed += new EventHandler<IzIFenrisIzI.Installers.InstallerEventArgs.FetchFailedEventArgs>(wpi_FetchFailed);
                    wpi.FetchProgress += new EventHandler<IzIFenrisIzI.Installers.InstallerEventArgs.FetchProgressEventArgs>(wpi_FetchProgress);
                    wpi.FetchSucceeded += new EventHandler<IzIFenrisIzI.Installers.InstallerEventArgs.FetchSuccededEventArgs>(wpi_FetchSucceeded);
                    wpi.InstallFailed += new EventHandler<IzIFenrisIzI.Installers.InstallerEventArgs.InstallFailedEventArgs>(wpi_InstallFailed);
                    wpi.InstallProgress += new EventHandler<IzIFenrisIzI.Installers.InstallerEventArgs.InstallProgressEventArgs>(wpi_InstallProgress);
                    wpi.InstallSucceeded += new EventHandler<IzIFenrisIzI.Installers.InstallerEventArgs.InstallSucceededEventArgs>(wpi_InstallSucceeded);

                    wpi.Install();
                }


                AppendTextCallBack(@"Finished pre-requisite check");
                SetStatusLabelTextCallBack(@"Finished pre-requisite check");
                // Minimum 0, maximum 1 and value 1 show the bar full, whatever range the installer
                // used before.
                UpdateProgressBarCallBack(1, 0, 1);
                // Keeps the final messages on screen for two seconds before Done closes the
                // application.
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                // Failures are only printed to the console; installed keeps its last value, so the
                // exit code follows the last detection.
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                // Done is raised on this worker thread with a null sender and null args, so its
                // handlers must not touch controls directly. It is raised after a failure too (the
                // form closed early, say), since the program waits for it to end.
                if (Done != null)
                    Done.Invoke(null, null);
            }

        }



        /// <summary>
        /// Runs the same device probe as the constructor to update installed, then adds a closing
        /// note whatever the probe found.
        /// </summary>
        private void wpi_InstallSucceeded(object sender, IzIFenrisIzI.Installers.InstallerEventArgs.InstallSucceededEventArgs e)
        {

            try
            {
                Winpcap.GetNetworkDevices();
                AppendTextCallBack(@"WinPcap is already installed on your machine");
                installed = true;
            }
            catch (Exception)
            {
                AppendTextCallBack(@"WinPcap is not installed on your machine");
                installed = false;
            }
            AppendTextCallBack("Winpcap installer finished successfully, however it is your responsibility that the package was installed correctly");
        }
        /// <summary>
        /// The installer's own range replaces the download range set on the progress bar during the
        /// fetch.
        /// </summary>
        private void wpi_InstallProgress(object sender, IzIFenrisIzI.Installers.InstallerEventArgs.InstallProgressEventArgs e)
        {
            UpdateProgressBarCallBack(e.CurrentProgress, e.MinimumProgress, e.MaximumProgress);
            AppendTextCallBack(e.Message);
        }

        private void wpi_InstallFailed(object sender, IzIFenrisIzI.Installers.InstallerEventArgs.InstallFailedEventArgs e)
        {
            AppendTextCallBack(e.Message);
        }

        private void wpi_FetchSucceeded(object sender, IzIFenrisIzI.Installers.InstallerEventArgs.FetchSuccededEventArgs e)
        {
            AppendTextCallBack("Download completed for winpcap, starting install process....");
        }

        private void wpi_FetchProgress(object sender, IzIFenrisIzI.Installers.InstallerEventArgs.FetchProgressEventArgs e)
        {
            double max = e.MaximumProgress;
            double progress = e.CurrentProgress;
            // Computed in double so integer division does not truncate. For example, 512 of 2048
            // bytes gives 25, shown as 25.00. A maximum of zero raises no exception here.
            double per100 = progress / max * 100;
            string perc = "DOWNLOAD WINPCAP: Percent Completed (" + string.Format("{0:0.00}", per100) + "%), [" + e.CurrentProgress + "] of [" + e.MaximumProgress + "] bytes";
            UpdateProgressBarCallBack(e.CurrentProgress, e.MinimumProgress, e.MaximumProgress);
            // Fetch progress goes to the status label rather than the log, so repeated updates
            // overwrite one line instead of filling the text box.
            SetStatusLabelTextCallBack(perc);
        }

        private void wpi_FetchFailed(object sender, IzIFenrisIzI.Installers.InstallerEventArgs.FetchFailedEventArgs e)
        {
            AppendTextCallBack(e.Message);
        }
        #region UI related
        private void UpdateProgressBarCallBack(int cur, int min, int max)
        {
            // Invoke is synchronous: the worker waits until the UI thread has run this method
            // again, which then takes the else branch.
            if (statusStrip1.InvokeRequired)
            {
                UpdateProgressBar up = new UpdateProgressBar(UpdateProgressBarCallBack);
                this.Invoke(up, new object[] { cur, min, max });
            }
            else
            {
                // The control throws ArgumentOutOfRangeException if cur lies outside min to max.
                toolStripProgressBar1.Minimum = min;
                toolStripProgressBar1.Maximum = max;

                toolStripProgressBar1.Value = cur;
                toolStripProgressBar1.Invalidate();
            }
        }


        private void SetStatusLabelTextCallBack(string txt)
        {
            if (statusStrip1.InvokeRequired)
            {
                SetStatusLabelText st = new SetStatusLabelText(SetStatusLabelTextCallBack);
                this.Invoke(st, new object[] { txt });
            }
            else
            {

                toolStripStatusLabel1.Text = txt;
            }
        }

        private void AppendTextCallBack(string txt)
        {
            // Tests the form rather than statusStrip1; both belong to the UI thread, so the answer
            // is the same.
            if (this.InvokeRequired)
            {
                AppendRichBoxText smt = new AppendRichBoxText(AppendTextCallBack);
                this.Invoke(smt, new object[] { txt });
            }
            else
            {

                // Each message becomes its own line, ended with CR LF.
                richTextBox1.AppendText(txt + "\r\n");
            }
        }
        #endregion
    }
}

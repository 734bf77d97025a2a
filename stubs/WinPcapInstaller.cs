// Stand-in for the outside IzIFenrisIzI.Installers.WinPcapInstaller: fetches the WinPcap installer
// over HTTP and runs it; here the fetched file is run through /bin/sh in place of the Windows installer.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using BrilaVikFenrisBrilaVik.Http;
using IzIFenrisIzI.Installers.InstallerEventArgs;

namespace IzIFenrisIzI.Installers
{
    public class WinPcapInstaller
    {
        private const string InstallerUrl = "https://www.winpcap.org/install/bin/WinPcap_4_1_3.exe";

        public event EventHandler<FetchFailedEventArgs> FetchFailed;
        public event EventHandler<FetchProgressEventArgs> FetchProgress;
        public event EventHandler<FetchSuccededEventArgs> FetchSucceeded;
        public event EventHandler<InstallFailedEventArgs> InstallFailed;
        public event EventHandler<InstallProgressEventArgs> InstallProgress;
        public event EventHandler<InstallSucceededEventArgs> InstallSucceeded;

        /// <summary>
        /// Fetches the installer, then runs it and waits for it; each step is reported by the events.
        /// </summary>
        public void Install()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(InstallerUrl));
            try
            {
                WebRequest request = WebRequest.Create(Mirror.Resolve(InstallerUrl));
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(file))
                {
                    int max = (int)response.ContentLength;
                    byte[] buffer = new byte[8192];
                    int total = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        total += read;
                        FetchProgress?.Invoke(this, new FetchProgressEventArgs(total, 0, Math.Max(max, total)));
                    }
                }
            }
            catch (Exception ex)
            {
                FetchFailed?.Invoke(this, new FetchFailedEventArgs("Fetching WinPcap failed: " + ex.Message));
                return;
            }
            FetchSucceeded?.Invoke(this, new FetchSuccededEventArgs());

            using (Process process = Process.Start(new ProcessStartInfo("/bin/sh", "\"" + file + "\"") { UseShellExecute = false }))
            {
                InstallProgress?.Invoke(this, new InstallProgressEventArgs(0, 0, 1, "WinPcap installer is running"));
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    InstallSucceeded?.Invoke(this, new InstallSucceededEventArgs());
                }
                else
                {
                    InstallFailed?.Invoke(this, new InstallFailedEventArgs("WinPcap installer failed with exit code " + process.ExitCode));
                }
            }
        }
    }
}

namespace IzIFenrisIzI.Installers.InstallerEventArgs
{
    public class FetchFailedEventArgs : EventArgs
    {
        public FetchFailedEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public class FetchProgressEventArgs : EventArgs
    {
        public FetchProgressEventArgs(int current, int minimum, int maximum)
        {
            CurrentProgress = current;
            MinimumProgress = minimum;
            MaximumProgress = maximum;
        }
        public int CurrentProgress { get; }
        public int MinimumProgress { get; }
        public int MaximumProgress { get; }
    }

    public class FetchSuccededEventArgs : EventArgs
    {
    }

    public class InstallFailedEventArgs : EventArgs
    {
        public InstallFailedEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public class InstallProgressEventArgs : FetchProgressEventArgs
    {
        public InstallProgressEventArgs(int current, int minimum, int maximum, string message) : base(current, minimum, maximum)
        {
            Message = message;
        }
        public string Message { get; }
    }

    public class InstallSucceededEventArgs : EventArgs
    {
    }
}

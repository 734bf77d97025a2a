/*
 * Starts stubs/mirror.py over a new temporary folder and reads the port from its first line of
 * output. Files written with Serve are then reachable under Url by host and path. Dispose kills
 * the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs stubs/mirror.py on a free loopback port over a folder of its own.
    /// </summary>
    public sealed class Mirror : IDisposable
    {
        public static readonly string Root = FindRoot();

        private readonly Process process;

        /// <summary>
        /// This initializer runs before the constructor body, so the folder already exists when it
        /// is passed to mirror.py.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("mirror").FullName;
        public string Url { get; }

        public Mirror()
        {
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Root, "stubs", "mirror.py"));
            start.ArgumentList.Add(Folder);
            // Port 0 leaves the port choice to the script, which prints the one it took.
            start.ArgumentList.Add("0");
            process = Process.Start(start);
            Url = "http://127.0.0.1:" + process.StandardOutput.ReadLine();
        }

        /// <summary>Serves content for the address scheme://hostPathQuery.</summary>
        public void Serve(string hostPathQuery, string content)
        {
            string path = Path.Combine(Folder, hostPathQuery);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public void Remove(string hostPathQuery) => File.Delete(Path.Combine(Folder, hostPathQuery));

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            // The loop climbs toward the filesystem root. If no All.slnx is found,
            // GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "All.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }
}

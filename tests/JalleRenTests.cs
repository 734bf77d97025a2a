/*
 * Launches the built JalleRen.exe through xvfb-run and mono, and checks the exit code it returns.
 * Environment variables set the mirror URL, set the marker path, and decide whether
 * stubs/bin/native is on LD_LIBRARY_PATH. Each test of the absent case starts a Mirror and may
 * place a shell script at the installer's address. It then checks whether that script wrote "ran"
 * into the marker file.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built JalleRen.exe under Mono and Xvfb, as its users start it.
    /// </summary>
    public class JalleRenTests
    {
        private const string Installer = "www.winpcap.org/install/bin/WinPcap_4_1_3.exe";

        private static int Run(bool winpcapPresent, string mirrorUrl, string marker)
        {
            // The test assembly runs from bin/<configuration>/<framework>/, so the parent's name
            // is the configuration. For example, /repo/tests/bin/Debug/net8.0/ gives "Debug" and
            // the path /repo/JalleRen/bin/Debug/net48/JalleRen.exe.
            string configuration = new DirectoryInfo(System.AppContext.BaseDirectory).Parent.Name;
            var start = new ProcessStartInfo("xvfb-run") { WorkingDirectory = Mirror.Root };
            // The -a option lets xvfb-run pick a free display number, so concurrent runs do not
            // collide on one X display.
            foreach (string arg in new[] { "-a", "mono", Path.Combine(Mirror.Root, "JalleRen/bin", configuration, "net48/JalleRen.exe") })
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["MIRROR_URL"] = mirrorUrl;
            start.Environment["MARKER"] = marker;
            // With stubs/bin/native on the library path the program sees WinPcap as present.
            // Removing the variable also drops any path inherited from the test runner.
            if (winpcapPresent)
            {
                start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Mirror.Root, "stubs/bin/native");
            }
            else
            {
                start.Environment.Remove("LD_LIBRARY_PATH");
            }
            using (var process = Process.Start(start))
            {
                // The limit is two minutes, and a hang fails the assertion before ExitCode is
                // read.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void WinPcapPresentExitsZero()
        {
            // Port 1 on loopback has no server behind it, so this case must finish without
            // downloading anything.
            Assert.Equal(0, Run(true, "http://127.0.0.1:1", "unused"));
        }

        [Fact]
        public void WinPcapAbsentFetchesAndRunsTheInstallerThenExitsOne()
        {
            using (var mirror = new Mirror())
            {
                string marker = Path.Combine(mirror.Folder, "installer-ran");
                mirror.Serve(Installer, "echo ran > \"$MARKER\"\n");
                Assert.Equal(1, Run(false, mirror.Url, marker));
                Assert.Equal("ran\n", File.ReadAllText(marker));
            }
        }

        [Fact]
        public void TheFormClosedWhileTheInstallerRunsStillEndsTheProcess()
        {
            // The installer closes the form as a window manager does on Alt+F4, then ends.
            const string closeForm = """
                from Xlib import display, X
                from Xlib.protocol import event
                d = display.Display()
                def find(w):
                    if w.get_wm_name() == 'Prerequisite check':
                        return w
                    for c in w.query_tree().children:
                        found = find(c)
                        if found:
                            return found
                w = find(d.screen().root)
                close = [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0]
                w.send_event(event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'), data=(32, close)))
                d.flush()
                """;
            using (var mirror = new Mirror())
            {
                string marker = Path.Combine(mirror.Folder, "installer-ran");
                // The Python program reaches python3 through a heredoc, and "ran" is written only
                // if it succeeds. If no window titled 'Prerequisite check' exists, find returns
                // None, send_event fails, and no marker appears.
                mirror.Serve(Installer, "/usr/bin/python3 - <<'EOF' && echo ran > \"$MARKER\"\n" + closeForm + "\nEOF\n");
                Assert.Equal(1, Run(false, mirror.Url, marker));
                Assert.Equal("ran\n", File.ReadAllText(marker));
            }
        }

        [Fact]
        public void WinPcapAbsentWithNothingServedRunsNothingAndExitsOne()
        {
            using (var mirror = new Mirror())
            {
                string marker = Path.Combine(mirror.Folder, "installer-ran");
                // The mirror serves no file, so the exit code is still 1 and the missing marker
                // shows nothing ran.
                Assert.Equal(1, Run(false, mirror.Url, marker));
                Assert.False(File.Exists(marker));
            }
        }
    }
}

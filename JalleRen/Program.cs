/*
 * Shows the prerequisite form, which looks for WinPcap and installs it if it is absent. It then
 * turns the form's result into the exit code: 0 when WinPcap was found or installed, 1 otherwise.
 */
using System;
using System.Windows.Forms;
using ZPreRequisiteChecker;
using System.Threading;
using ZWinPcap;

namespace JalleRen
{
    static class Program
    {
        /// <summary>
        /// Set by check_Done, which runs on the form's checker thread when that thread raises Done.
        /// </summary>
        static bool done = false;
        /// <summary>
        /// The main entry point for application.
        /// </summary>
        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            PreReqCheckerUI frm = new PreReqCheckerUI();
            frm.Done += new EventHandler<EventArgs>(check_Done);
            Application.Run(frm);
            while (!done)
            {
                Thread.Sleep(30);
            }
            if (!frm.Installed)
                return 1;
            return 0;
        }
        static void check_Done(object sender, EventArgs e)
        {
            done = true;
            Application.Exit();
        }
    }
}

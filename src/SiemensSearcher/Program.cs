/*
 * Sets up rendering, runs the old-executable cleanup before any window opens, then blocks in the
 * main form's message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace zenrelin.SiemensSearcher
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before the first window is created, or Windows Forms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            UpdateService.CleanupOldExecutable();
            Application.Run(new MainForm());
        }
    }
}

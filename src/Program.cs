/*
 * Starts the Windows Forms application on a single-threaded apartment thread with MainForm as its
 * window.
 */
using System;
using System.Windows.Forms;

namespace EvdaRa
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}

/*
 * Runs the main form in the Windows Forms message loop on a single-threaded apartment thread, with
 * visual styles on, until the form closes.
 */
using System;
using System.Windows.Forms;

namespace JPK
{
    static class Program
    {
        /// <summary>
        /// Główny punkt wejścia aplikacji
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}

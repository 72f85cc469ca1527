/*
 * Entry point that sets the Windows Forms rendering defaults and then runs the main form until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Melnotra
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

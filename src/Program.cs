/*
 * Starts the Windows Forms message loop with frmSynchWC as the main window.
 */
using System;
using System.Windows.Forms;

namespace AccWebSiteSynch
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmSynchWC());
        }
    }
}

/*
 * Runs FormManageCerts on an STA thread, as Windows Forms requires, until it closes.
 */
using System;
using System.Windows.Forms;

namespace TelneDor.OPC.PLCServiceTray
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new FormManageCerts());
        }
    }
}

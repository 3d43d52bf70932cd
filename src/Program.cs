/*
 * Runs the main window's message loop until that window closes.
 */
using System;
using System.Windows.Forms;

namespace PocketEscargot
{
    internal static class Program
    {
        [MTAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}

using System;
using System.Windows.Forms;

namespace RiseOfTheRoninCZ
{
    /// <summary>
    /// Start of the program: opens the installer window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new InstallerForm());
        }
    }
}

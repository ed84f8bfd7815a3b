using System;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Setup never closes an open POS: Install refuses instead, and the window offers Retry.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Installer.RefuseIfPosOpen = true;
        Application.EnableVisualStyles();
        Application.Run(new SetupForm());
    }
}

// Stand-in for the RDownload app, which is another program and not in this repo: a window that stays
// until closed and holds the named event that the installer looks for while the app runs.
using System;
using System.Threading;
using System.Windows.Forms;

internal static class RDownload
{
    [STAThread]
    static void Main()
    {
        using (new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ReVideoDownloader.Show.v1"))
            Application.Run(new Form { Text = "RDownload" });
    }
}

/*
 * Ends every process named SoldaRa, asking its main window to close first and killing it if still
 * running.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace KillRuningInstance
{
    class Program
    {
        static void Main(string[] args)
        {
            foreach (Process item in Process.GetProcesses())
            {
                if (item.ProcessName == "SoldaRa")
                {
                    item.CloseMainWindow();
                    // A process without a main window ignores CloseMainWindow, waits out the 1000
                    // ms, then is killed.
                    if (!item.WaitForExit(1000))
                    {
                        item.Kill();
                    }
                    // Releases this Process object's resources only.
                    item.Close();
                }
            }
        }
    }
}

using System.Diagnostics;

namespace LiveConnectDesktopSample
{
    class CWatchThread
    {
        int m_pid = 0;
        public CWatchThread(int pid)
        {
            m_pid = pid;
        }

        public void Run()
        {
            // Blocks this thread until the parent process exits, then ends the message loop so the
            // helper closes with its parent.
            Process proc = System.Diagnostics.Process.GetProcessById(m_pid);
            // Polled: under Mono, WaitForExit returns at once for a process that is not a child.
            while (!proc.HasExited)
                System.Threading.Thread.Sleep(500);
            if (proc != null)
            {
                proc.Close();
                proc.Dispose();
                proc = null;
            }
            System.Windows.Forms.Application.Exit();
        }
    }
}

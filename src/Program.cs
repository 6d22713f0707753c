/*
 * Starts the program from its arguments: it builds MainForm, runs a CTestSDKThread on a worker
 * thread and, with exactly two arguments, also a CFyncCloudPipeDeal and a CWatchThread that exits
 * the application once process args[0] ends, then calls Uninit and ends the process.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace LiveConnectDesktopSample
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                CMyLog.Log("start test args number=" + args.Length);
                // With fewer than two arguments the form is never shown, and this return skips
                // Environment.Exit.
                if (args.Length < 2)
                {
                    return;
                }
                CMyLog.Log("main args " + args[0] + " " + args[1]);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                MainForm proForm = new MainForm();
                CFyncCloudPipeDeal pipeDeal = null;
                CTestSDKThread ts = null;
                CWatchThread wt = null;
                // Only exactly two arguments create the pipe handler and the watcher; with five
                // arguments pipeDeal stays null when passed to CTestSDKThread.
                if (args.Length == 2)
                {
                    pipeDeal = new CFyncCloudPipeDeal(proForm, args[1]);
                    wt = new CWatchThread(int.Parse(args[0]));
                }

                // Five arguments pass args[3], args[4] and true; any other count of two or more
                // passes empty strings and false.
                if (args.Length == 5)
                {
                    ts = new CTestSDKThread(proForm, args[1], pipeDeal, args[3], args[4], true);
                }
                else
                    ts = new CTestSDKThread(proForm, args[1], pipeDeal, "", "", false);

                Thread td = new Thread(new System.Threading.ThreadStart(ts.Run));
                td.Start();
                Thread wtd = null;
                if (wt != null)
                {
                    wtd = new Thread(new System.Threading.ThreadStart(wt.Run));
                    wtd.Start();
                }
                // Blocks until the form closes or CWatchThread calls Application.Exit after the
                // watched process ends.
                Application.Run(proForm);
                if (ts != null)
                    ts.Uninit();
                if (pipeDeal != null)
                    pipeDeal.Uninit();
                if (wtd != null)
                    wtd.Abort();
                // Under Mono the runtime's wait for the other threads after Main sometimes never
                // returns, so the process ends here.
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                // Any exception, such as int.Parse failing on a non-numeric args[0], is logged and
                // ends the process with code 1.
                CMyLog.Log("main " + e.ToString());
                Environment.Exit(1);
            }
        }
    }
}

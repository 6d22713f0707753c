namespace LiveConnectDesktopSample
{
    using Microsoft.Live;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using System.Diagnostics;


    internal class CMyLog
    {
        public static void Log(string strLog)
        {
            // Output goes to the debugger only, so nothing is logged in a build without DEBUG.
            Debug.Write(strLog + "\r\n");
        }
        public static void OutputMsg(IDictionary<string, object> data)
        {

            // Any failure while formatting entries is swallowed so logging never interrupts the
            // caller.
            try
            {
                if (data != null)
                {
                    string strFormat;
                    foreach (string key in data.Keys)
                    {
                        strFormat = String.Format("recv {0}={1}", key, data[key]);
                        CMyLog.Log(strFormat);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }
    /// <summary>
    /// Fixed switches that disable the windows and enable Unicode and automatic web use; callers
    /// can branch on them without configuration.
    /// </summary>
    internal class CShowWnd
    {
        public static bool IsShowWnd()
        {
            return false;
        }
        public static bool IsWhowMainWnd()
        {
            return false;
        }
        public static bool IsUsedUnicode()
        {
            return true;
        }
        public static bool IsAutoWeb()
        {
            return true;
        }

    }
}

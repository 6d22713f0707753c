/*
 * Drives one helper process from the test side. It serves a pipe with a fresh name, starts the
 * program under mono with the agent's process id and that pipe name, and stores every message the
 * helper reports. Receive runs on the pipe server's threads and appends to a shared list under its
 * lock. Next, on the test thread, takes matching messages out of that list and waits on the same
 * lock. Send and Ask write to the pipe named in the helper's START message, so they work only
 * after the constructor has received START.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveConnectDesktopSample.Tests
{
    /// <summary>
    /// The agent's side of one helper: the helper runs under mono as the agent starts it, reports
    /// to a pipe that this serves, and answers the requests sent to its own pipe.
    /// </summary>
    class Agent : IDisposable
    {
        public readonly Process Helper;
        /// <summary>
        /// If no START arrives within 60 seconds, the constructor throws TimeoutException.
        /// </summary>
        public readonly dynamic Start;
        private readonly CPipeDeal m_server;
        /// <summary>
        /// This list also serves as the monitor that Receive pulses and Next waits on.
        /// </summary>
        private readonly List<IDictionary<string, object>> m_received = new List<IDictionary<string, object>>();

        public Agent() : this(Process.GetCurrentProcess().Id)
        {
        }

        public Agent(int iAgentPid)
        {
            // A fresh name for each Agent, so helpers in different tests never report to another
            // test's server.
            string strPipe = "agent_" + Guid.NewGuid().ToString("N");
            m_server = new CPipeDeal(strPipe, Receive);
            // The server is created before the helper starts, so the helper's START has a pipe to
            // go to.
            Helper = Run(iAgentPid + " " + strPipe, new ProcessStartInfo());
            Start = Next("START", 60);
        }

        /// <summary>Starts the program under mono with these arguments.</summary>
        public static Process Run(string strArgs, ProcessStartInfo info)
        {
            info.FileName = "mono";
            // Quoting keeps a path that contains spaces as a single argument.
            info.Arguments = "\"" + typeof(CPipeDeal).Assembly.Location + "\" " + strArgs;
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        private int Receive(int iCmd, IntPtr pBuf, int iBufLen, IntPtr pPipeName, IntPtr pCtx)
        {
            IDictionary<string, object> msg = m_server.GetMsgResult(pBuf, iBufLen);
            lock (m_received)
            {
                m_received.Add(msg);
                // This wakes every waiting Next, whatever type it wants, and each one checks the
                // list again for its own type.
                Monitor.PulseAll(m_received);
            }
            return 0;
        }

        /// <summary>Takes the first message of that type received, waiting for it.</summary>
        public dynamic Next(string strType, int iSeconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(iSeconds);
            lock (m_received)
            {
                while (true)
                {
                    int i = m_received.FindIndex(m => (string)m["Type"] == strType);
                    if (i >= 0)
                    {
                        dynamic msg = m_received[i];
                        m_received.RemoveAt(i);
                        return msg;
                    }
                    // The deadline is fixed before the loop, so a wake-up for another type does
                    // not lengthen the wait. Monitor.Wait releases the lock while waiting, so
                    // Receive can still add messages.
                    if (DateTime.Now >= end)
                        throw new TimeoutException("no " + strType);
                    Monitor.Wait(m_received, end - DateTime.Now);
                }
            }
        }

        /// <summary>The last message of a transfer, with the count of progress messages before it.</summary>
        public dynamic Finish(string strType, out int iProgress)
        {
            dynamic msg;
            // For example, three messages with a false IsFinish and then one with a true IsFinish
            // give iProgress 3. Each Next call may wait its own 60 seconds.
            for (iProgress = 0; !(msg = Next(strType)).IsFinish; iProgress++)
            {
            }
            return msg;
        }

        public void Send(string strType, params object[] pairs)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["Type"] = strType;
            data["Event"] = 1;
            // pairs alternates keys and values, so ("Path", "/", "fileNum", 10) adds Path and
            // fileNum next to Type and Event.
            for (int i = 0; i < pairs.Length; i += 2)
                data[(string)pairs[i]] = pairs[i + 1];
            Assert.Equal(0, CFyncCloudPipeDeal.SendMsg(data, (string)Start.pipeName));
        }

        public dynamic Ask(string strType, params object[] pairs)
        {
            Send(strType, pairs);
            // Only the first unclaimed message of the answer type is taken, and any others stay
            // queued.
            return Next(strType + "_RESP");
        }

        public void Dispose()
        {
            if (!Helper.HasExited)
                Helper.Kill();
            CPipeDLL.oClosePipeHandle((string)Start.pipeName);
            m_server.ClosePipe();
        }
    }
}

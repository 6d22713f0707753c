// Stand-in for the native pipe library that the program calls through CPipeDLL. Pipes come from
// System.IO.Pipes (on Linux a Unix socket /tmp/CoreFxPipe_<name>); every message is a 4-byte
// little-endian length and then that many bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace LiveConnectDesktopSample
{
    class CPipeDLL
    {
        public delegate Int32 PipeCallBack(Int32 iCmd, IntPtr pBuf, Int32 iBufLen, IntPtr pPipeName, IntPtr pCtx);

        // Server streams (listening and connected) and client connections, by pipe name.
        private static Dictionary<string, List<NamedPipeServerStream>> s_servers = new Dictionary<string, List<NamedPipeServerStream>>();
        private static Dictionary<string, NamedPipeClientStream> s_clients = new Dictionary<string, NamedPipeClientStream>();
        // The thread that takes each server's clients, by pipe name.
        private static Dictionary<string, Thread> s_listeners = new Dictionary<string, Thread>();

        /// <summary>
        /// Takes any number of clients, each on a background thread that calls the callback once
        /// for every message, in the order received.
        /// </summary>
        public static Int32 oInitPipeServer(string strName, PipeCallBack fnCallBack)
        {
            List<NamedPipeServerStream> servers = new List<NamedPipeServerStream>();
            lock (s_servers)
                s_servers[strName] = servers;
            Thread listener = StartThread(() =>
            {
                while (true)
                {
                    NamedPipeServerStream server = new NamedPipeServerStream(strName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                    lock (s_servers)
                    {
                        if (s_servers[strName] != servers)
                        {
                            server.Dispose();
                            return;
                        }
                        servers.Add(server);
                    }
                    try
                    {
                        server.WaitForConnection();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    StartThread(() => Serve(server, strName, fnCallBack));
                }
            });
            lock (s_servers)
                s_listeners[strName] = listener;
            return 0;
        }

        private static Thread StartThread(ThreadStart fn)
        {
            Thread t = new Thread(fn);
            t.IsBackground = true;
            t.Start();
            return t;
        }

        private static void Serve(NamedPipeServerStream server, string strName, PipeCallBack fnCallBack)
        {
            IntPtr pName = Marshal.StringToHGlobalUni(strName);
            try
            {
                byte[] msg;
                while ((msg = ReadFull(server, 4)) != null && (msg = ReadFull(server, BitConverter.ToInt32(msg, 0))) != null)
                {
                    IntPtr pBuf = Marshal.AllocHGlobal(Math.Max(msg.Length, 1));
                    Marshal.Copy(msg, 0, pBuf, msg.Length);
                    try
                    {
                        fnCallBack(1, pBuf, msg.Length, pName, IntPtr.Zero);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pBuf);
                    }
                }
            }
            catch (Exception)
            {
            }
            server.Dispose();
            Marshal.FreeHGlobal(pName);
        }

        private static byte[] ReadFull(Stream stream, int iLen)
        {
            byte[] buf = new byte[iLen];
            int iRead = 0, n;
            while (iRead < iLen)
            {
                if ((n = stream.Read(buf, iRead, iLen - iRead)) <= 0)
                    return null;
                iRead += n;
            }
            return buf;
        }

        public static Int32 oClosePipeServer(string strName)
        {
            List<NamedPipeServerStream> servers;
            Thread listener;
            lock (s_servers)
            {
                if (!s_servers.TryGetValue(strName, out servers) || servers == null)
                    return 1;
                s_servers[strName] = null;
                listener = s_listeners[strName];
            }
            foreach (NamedPipeServerStream server in servers)
                server.Dispose();
            // Returns once the thread that takes clients has ended: under Mono, a process that
            // exits while that thread is still waking from its wait may never end.
            listener.Join();
            return 0;
        }

        /// <summary>Connects to the server of that name, waiting a few seconds for it.</summary>
        public static Int32 oOpenPipe(string strName)
        {
            oClosePipeHandle(strName);
            NamedPipeClientStream client = new NamedPipeClientStream(".", strName, PipeDirection.InOut);
            try
            {
                client.Connect(5000);
            }
            catch (Exception)
            {
                client.Dispose();
                return 1;
            }
            lock (s_clients)
                s_clients[strName] = client;
            return 0;
        }

        /// <summary>0 when sent; non-zero when the pipe is not open or broken.</summary>
        public static Int32 oSendMsg(string strName, byte[] bytes)
        {
            NamedPipeClientStream client;
            lock (s_clients)
            {
                if (!s_clients.TryGetValue(strName, out client))
                    return 1;
            }
            try
            {
                lock (client)
                {
                    client.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }

        public static Int32 oClosePipeHandle(string strName)
        {
            NamedPipeClientStream client;
            lock (s_clients)
            {
                if (!s_clients.TryGetValue(strName, out client))
                    return 1;
                s_clients.Remove(strName);
            }
            client.Dispose();
            return 0;
        }
    }
}

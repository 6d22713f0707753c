/*
 * Bridges a local named pipe to the cloud-storage operations exposed by MainForm: a peer process
 * sends JSON-like requests, each is turned into a dictionary and dispatched by its "Type" field,
 * and every handler replies with a "<TYPE>_RESP" dictionary sent back through SendMsg. The
 * constructor creates this process's own listening pipe and opens the peer's pipe, after which
 * ClientReady announces that pipe's name so the peer knows where to send requests.
 * PipeCallBackThis is the only entry point for incoming requests and handles one at a time through
 * an AutoResetEvent. File-search results live in m_finderMgr between FIND_FIRST, FIND_NEXT and
 * FIND_CLOSE, while transfers are passed to two CMyDownDealMgr instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.Live;
using System.Collections;
namespace LiveConnectDesktopSample
{
    class CFyncCloudPipeDeal
    {

        ////////////变量定义

        private MainForm m_mf;
        /// <summary>
        /// Listening pipe on which requests from the peer arrive; its callback is PipeCallBackThis.
        /// </summary>
        private CPipeDeal m_pipe;
        /// <summary>
        /// Keeps search result lists keyed by an integer handle so FIND_NEXT can page through what
        /// FIND_FIRST found.
        /// </summary>
        private CMyFileFinder m_finderMgr = null;
        /// <summary>
        /// Download and upload managers are built with the same pipe name and differ only in the
        /// boolean passed to the constructor.
        /// </summary>
        private CMyDownDealMgr m_dwMgr = null;
        private CMyDownDealMgr m_ulMgr = null;
        /// <summary>
        /// Created already signalled, so the first callback passes WaitOne at once and each later
        /// one waits until the previous callback calls Set.
        /// </summary>
        private System.Threading.AutoResetEvent m_autoEvent = null;
        public string m_strServer { get; private set; }
        public int PID { get; private set; }
        public string m_strPipeName { get; private set; }
        public CFyncCloudPipeDeal(MainForm pMF, string strServerPipe)
        {
            m_mf = pMF;
            m_strServer = strServerPipe;
            m_finderMgr = new CMyFileFinder();
            m_dwMgr = new CMyDownDealMgr(strServerPipe,true);
            m_ulMgr = new CMyDownDealMgr(strServerPipe,false);
            m_autoEvent = new AutoResetEvent(true);

            PID = System.Diagnostics.Process.GetCurrentProcess().Id;
            // The PID makes the name unique per process, e.g. PID 4120 gives
            // "__FYNC_SERVER_4120__".
            m_strPipeName = "__FYNC_SERVER_" + PID + "__";
            m_pipe = new CPipeDeal(m_strPipeName, PipeCallBackThis);
            // Opens the outgoing pipe to the peer; SendMsg also reopens it if a send fails.
            CPipeDLL.oOpenPipe(m_strServer);

        }
        /// <summary>
        /// Closes the outgoing handle to the peer first, then the local listening pipe.
        /// </summary>
        public void Uninit()
        {
            CPipeDLL.oClosePipeHandle(m_strServer);
            m_pipe.ClosePipe();

        }

        //验证处理
        void HandleAuthMsg(System.Collections.Generic.IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "AUTH_RESP";
            dic["Event"] = data.Event;
            // Defaults to failure with an empty token; only the connection state checked below
            // changes them.
            dic["ErrCode"] = 1;
            dic["Token"] = "";  

            // Starts sign-in with the supplied code and token, then polls the connection state
            // while it stays at eConnBegin.
            m_mf.signinLiveThread(data.Code, data.Token);
            int iCount = 0;
            // At most 399 polls of 500 ms, so the reply goes out after roughly 200 seconds even if
            // sign-in never finishes.
            while (m_mf.m_iConnected == MainForm.LiveConnState.eConnBegin && ++iCount<400)
            {
                System.Threading.Thread.Sleep(500);
            }
            string strId = "", strName ="";
            if (m_mf.m_iConnected == MainForm.LiveConnState.eConnSuccess)
            {
                dic["ErrCode"] = 0;
                dic["Token"] = m_mf.GetRefreshToken();
                m_mf.GetUserInfo(ref strId, ref strName);
            }
            // A rejected token is reported as 80; any other state left after the wait keeps
            // ErrCode 1.
            if (m_mf.m_iConnected == MainForm.LiveConnState.eConnTokenInvalid)
            {
                dic["ErrCode"] = 80;
            }
            // UserName and UserId stay empty unless sign-in succeeded.
            dic["UserName"] = strName;
            dic["UserId"] = strId;
            SendMsg(dic, m_strServer);

        }

        //查找关闭
        void FileFindClose(System.Collections.Generic.IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            // Drops the stored result list for this handle; the reply always reports success.
            m_finderMgr.RemoveItem(data.handle);

            Dictionary<string, object> dic = new Dictionary<string, object>();

            dic["Type"] = "FIND_CLOSE_RESP";
            dic["Event"] = data.Event;
            dic["ErrCode"] = 0;
            SendMsg(dic, m_strServer);
        }

        //查找下一个
        void FileFindNext(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;

            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "FIND_NEXT_RESP";
            dic["Event"] = data.Event;

            dic["ErrCode"] = 0;
            List<object> files = new List<object>();
            // Fills the list with up to fileNum entries from the results stored under the handle,
            // continuing from where the previous request stopped.
            m_finderMgr.GetItem(data.handle, files, data.fileNum);
            dic["files"] = files;
            SendMsg(dic, m_strServer);
        }

        //查找第一个文件
        void FileFindFirst(IDictionary<string, object>rdata)
        {
            dynamic data = rdata;

            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "FIND_FIRST_RESP";
            dic["Event"] = data.Event;
            // A null result means the search failed; the reply then carries handle -1 and no
            // files.
            List<object> fileInfo = m_mf.SearchFiles(data.Path);
            if (fileInfo != null)
            {
                // The whole result list is stored and the first fileNum entries go out with this
                // reply; the rest are fetched with FIND_NEXT using the returned handle.
                int iHandle = m_finderMgr.AddItem(fileInfo);
                dic["handle"] = iHandle;
                dic["ErrCode"] = 0;
                List<object> files = new List<object>();
                m_finderMgr.GetItem(iHandle, files, data.fileNum);
                dic["files"] = files;
            }
            else
            {
                dic["ErrCode"] = -1;
                dic["handle"] = -1;
            }
            SendMsg(dic, m_strServer);
        }


        //下载文件处理
        void DownloadFile(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "DOWNLOAD_START_RESP";
            dic["Event"] = data.Event;

            // ErrCode is 0 once the job is queued, so success means only that the download was
            // accepted, not that it finished.
            dic["ErrCode"] = 0;
            dic["DownLoadID"] = data.DownLoadID;

            dynamic strRemote = data.RemoteFile;
            dynamic strLocal = data.LocalFile;

            /*添加到下载管理器*/
            m_dwMgr.Add(data.CallBackHandle, data.DownLoadID, data.Event, m_mf.AuthSession, strRemote, strLocal, "", false);
            // The reply carries DownLoadID so the peer can match it and later cancel with
            // DOWNLOAD_CANCEL.
            SendMsg(dic, m_strServer);
        }

        //上传文件处理
        void UploadFile(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "UPLOAD_START_RESP";
            
            dic["Event"] = data.Event;
            dic["UploadID"] = data.UploadID;
            dic["RemoteName"] = data.FileName;

            dynamic strRemote = data.RemoteFile;
            dynamic strLocal = data.LocalFile;

            //获取当前目录文件名
            string strFile = data.FileName;
            // When no FileName is given, the name is taken from the remote item's info and the job
            // is marked with bByPath true.
            bool bByPath = false;
            int iRet = 0;
            if (String.IsNullOrEmpty(strFile))
            {
                bByPath = true;
                dynamic jsonObj = m_mf.GetFileInfo(data.RemoteFile, ref iRet);
                if (iRet == 0)
                {
                    strFile = jsonObj["FileName"];
                }
            }
            // iRet is nonzero only if that info lookup failed, in which case nothing is queued and
            // the lookup's code is returned as ErrCode.
            if (iRet == 0)
            {
               //添加到管理器
                m_ulMgr.Add(data.CallBackHandle, data.UploadID, data.Event, m_mf.AuthSession, strLocal, strRemote, strFile, bByPath);
            }

            dic["ErrCode"] = iRet;
            SendMsg(dic, m_strServer);
        }

        //移动文件
        void MoveFile(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "MOVEFILE_RESP";
            
            dic["Event"] = data.Event;
            dynamic strDst = data.DstFile;
            dynamic strSrc = data.SrcFile;
            string strId = m_mf.MoveFile(strSrc, strDst);
            dic["ID"] = strId;
            // ErrCode 1 means the move gave back no ID, 2 means the move worked but the following
            // rename failed, 0 means both steps succeeded.
            if (strId.Length == 0)
            {
                dic["ErrCode"] = 1;
            }
            else
            {
                dic["ErrCode"] = 0;
                dynamic sName = data.NewName;
                // The rename runs only when a non-empty NewName was sent, using the ID returned by
                // the move.
                if (sName != null && sName.Length > 0)
                {
                    if (!m_mf.RenameFile(strId, sName))
                    {
                        dic["ErrCode"] = 2;
                    }

                }

            }

            SendMsg(dic, m_strServer);

        }

        //重命名文件
        private void RenameFile(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "RENAME_RESP";
            
            dic["Event"] = data.Event;
            dynamic strNewName = data.NewName;
            dynamic strId = data.FileID;
            dic["ErrCode"] = m_mf.RenameFile(strId, strNewName) ? 0 : 1;
            int iRet = 0;
            // File info is fetched and sent even when the rename failed; the lookup's own result
            // code is not reported.
            dic["FileInfo"] = m_mf.GetFileInfo(strId,ref iRet);
            SendMsg(dic, m_strServer);

        }

        //删除文件
        private void DeleteFile(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "DELETE_FILE_RESP";
            
            dic["Event"] = data.Event;
            // The item named by File is removed through DeleteDir, and a false result becomes
            // ErrCode 1.
            int iRet = m_mf.DeleteDir(data.File) ? 0 : 1;
            dic["ErrCode"] = iRet;
            SendMsg(dic, m_strServer);
        }


        //创建文件夹
        void CreateDir(System.Collections.Generic.IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "CREATE_DIRECTORY_RESP";
            dic["Event"] = data.Event;
            dynamic strPath = data.Path;
            dynamic strId = data.NewName;
            string strNewId = "";

            // NewName is passed for both name arguments, and the ID of the created folder comes
            // back through strNewId.
            m_mf.AddDir(strPath, strId, strId, ref strNewId);

            // Success is judged only by whether a new ID came back.
            if(strNewId.Length>0)
                dic["ErrCode"] = 0;
            else
            dic["ErrCode"] = 1;

            dic["ID"] = strNewId;
            int iRet = 0;
            // Looks up info for the new ID even when it is empty, and the reply carries whatever
            // comes back.
            dic["DirInfo"]=m_mf.GetFileInfo(strNewId,ref iRet);

            SendMsg(dic, m_strServer);
        }


        //获取空间信息
        void GetSpace(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "SPACE_RESP";
            
            dic["Event"] = data.Event;
            long total = 0, used = 0;
            // Total and used are filled through ref parameters; if the call fails they stay 0.
            dic["ErrCode"] = m_mf.GetSpace(ref total, ref used) ? 0 : 1;
            dic["TotalSize"] = total;
            // Sent as total minus used, e.g. total 5000 and used 1200 give 3800.
            dic["UsedSize"] = total-used;
            SendMsg(dic, m_strServer);
        }

        //获取文件信息
        void GetFileInfo(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "FILE_INFO_RESP";
            
            dic["Event"] = data.Event;
            string strPath = data.FilePath;
            CMyLog.Log("Get FileInfo path=" + strPath);
            int iRet = 0;
            object jsonObj = m_mf.GetFileInfo(data.FilePath, ref iRet);
            // The lookup's result code is passed to the peer unchanged as ErrCode.
            dic["ErrCode"] = iRet;
            dic["FileInfo"] = jsonObj;
            SendMsg(dic, m_strServer);
        }


        //获取URL
        void GetUrl(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            string strUser = data.User;
            string strPort = data.Port;
            // Port arrives as a string; if it is not numeric, Convert.ToInt32 throws, the
            // callback's catch logs it and no reply is sent.
            string strUrl = m_mf.GetLoginUrl(Convert.ToInt32(strPort));
            Dictionary<string, object> dic = new Dictionary<string, object>();

            dic["Type"] = "GET_URL_RESP";
            dic["Event"] = data.Event;
            dic["Url"] = strUrl;
            dic["ErrCode"] = 0;
            SendMsg(dic, m_strServer);
        }

        //是否已连接
        void IsConnect(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;

            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "IS_CONNECTED_RESP";
            
            dic["Event"] = data.Event;
            long total = 0, used = 0;
            // Connection is tested by requesting space info; the sizes are thrown away and only
            // success or failure is reported.
            dic["ErrCode"] = m_mf.GetSpace(ref total, ref used) ? 0 : 1;
            SendMsg(dic, m_strServer);
        }


        //获取刷新得token
        void GetToken(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;
            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "TOKEN_RESP";
            
            dic["Event"] = data.Event;
            dic["ErrCode"] = 0;
            // Returns the current refresh token with ErrCode 0 without checking the connection;
            // SendMsg masks it in the log.
            dic["Token"] = m_mf.GetRefreshToken();
            SendMsg(dic, m_strServer);
        }

        //修改时间
        void ModifyTime(IDictionary<string, object> rdata)
        {
            dynamic data = rdata;

            System.Collections.Generic.Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["Type"] = "MODIFIED_TIME_RESP";
            
            dic["Event"] = data.Event;
            long nTime = data.NewModifiedTime;
           
            // The new time is converted to long before the update; ErrCode 1 means the update
            // returned false.
            if (m_mf.UpdateModifyTime(data.FileID, nTime))
            {
                dic["ErrCode"] = 0;
            }
            else
                dic["ErrCode"] = 1;

            SendMsg(dic, m_strServer);
        }
        //管道消息回调函数

        private int PipeCallBackThis(Int32 iCmd, IntPtr pBuf, int iBufLen, IntPtr pPipeName, IntPtr pCtx)
        {
            // Makes requests run one at a time, and a handler such as HandleAuthMsg, which can
            // wait up to about 200 seconds, holds up every later request until it returns.
            m_autoEvent.WaitOne();
            try
            {
                // Decodes the raw pipe buffer into a dictionary; each handler reads its fields
                // through dynamic, so a missing field throws and is caught below.
                System.Collections.Generic.IDictionary<string, object> rdata = m_pipe.GetMsgResult(pBuf, iBufLen);
                dynamic data = rdata;

                CMyLog.OutputMsg(data);
                dynamic strType = data.Type;
                // Type is uppercased first, so matching ignores case; types that are not listed
                // fall to default and get no reply.
                switch ((string)strType.ToUpper())
                {
                    case "AUTH":     //认证处理
                        HandleAuthMsg(rdata);
                        break;
                    case "FIND_FIRST":   //查找第一个文件
                        FileFindFirst(rdata);
                        break;
                    case "FIND_NEXT":   //查找下一个文件
                        FileFindNext(rdata);
                        break;
                    case "FIND_CLOSE":   //查找关闭
                        FileFindClose(rdata);
                        break;
                    case "DOWNLOAD_START":  //下载文件处理
                        DownloadFile(rdata);
                        break;
                    // Cancel is handled inline: ErrCode 0 if the download manager stopped the job
                    // with that ID, 1 otherwise.
                    case "DOWNLOAD_CANCEL":  //取消下载
                        {
                            Dictionary<string, object> dic = new Dictionary<string, object>();
                            dic["Type"] = "DOWNLOAD_CANCEL_RESP";
                            
                            dic["Event"] = data.Event;
                            dic["ErrCode"] = m_dwMgr.StopDownload(data.DownLoadID) ? 0 : 1;
                            dic["DownLoadID"] = data.DownLoadID;
                            SendMsg(dic, m_strServer);
                        }
                        break;
                    case "UPLOAD_START":  //上传文件处理
                        UploadFile(rdata);
                        break;
                    case "MOVEFILE":    //移动文件
                        MoveFile(rdata);
                        break;
                    case "CREATE_DIRECTORY":    //创建文件夹
                        CreateDir(rdata);
                        break;
                    case "DELETE_FILE":     //删除文件
                        DeleteFile(rdata);
                        break;
                    case "SPACE":     //获取空间信息
                        GetSpace(rdata);
                        break;
                    case "RENAME":     //重命名
                        RenameFile(rdata);
                        break;
                    case "FILE_INFO":   //获取文件信息
                        GetFileInfo(rdata);
                        break;
                    case "MODIFIED_TIME":   //修改时间
                        ModifyTime(rdata);
                        break;
                    // STOP sends no reply; it only asks the main form to shut down.
                    case "STOP":   //停止
                        m_mf.CloseInThread();
                        break;
                    case "GET_URL":
                        GetUrl(rdata);
                        break;
                    case "IS_CONNECTED":
                        IsConnect(rdata);
                        break;
                    case "TOKEN":
                        GetToken(rdata);
                        break;
                    default:
                        break;
                }
            }


            catch (System.Exception e)
            {
                CMyLog.Log("recieve message error=" + e.Message);
            }
            // Set is reached after both the normal and the exception path, which lets the next
            // waiting callback run.
            m_autoEvent.Set();
            return 0;
        }


        /// <summary>
        /// Serializes a dictionary to JSON text with the Live SDK JsonWriter; SendMsg uses it to
        /// write a token-masked copy to the log.
        /// </summary>
        public static string DicToJsonString(IDictionary<string, object> data)
        {
            StringBuilder strBuild = new StringBuilder();
            System.IO.StringWriter sw = new System.IO.StringWriter(strBuild);
            Microsoft.Live.Serialization.JsonWriter jsonWriter = new Microsoft.Live.Serialization.JsonWriter(sw);
            jsonWriter.WriteValue(data);
            return strBuild.ToString();
        }
        /// <summary>
        /// Sends START with this process's PID and listening pipe name so the peer knows where to
        /// send requests; it relies on the outgoing pipe opened in the constructor.
        /// </summary>
        public void ClientReady()
        {
            
            Dictionary<string, object> dic = new Dictionary<string, object>();

            dic["Type"] = "START";
            dic["PID"] = PID;
            dic["pipeName"] = m_strPipeName;
            SendMsg(dic, m_strServer);

        }

        /// <summary>
        /// Synchronized makes concurrent calls write one at a time; each call appends one line and
        /// then closes the file.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteLog(string data)
        {
            using (FileStream fileStream = new FileStream("d:\\logSend.txt", FileMode.Append))
            {
                StreamWriter streamWriter = new StreamWriter(fileStream);
                streamWriter.Write(data + "\n");
                streamWriter.Flush();
                streamWriter.Close();
            }
 
        }
        /// <summary>
        /// Serializes the reply to JSON, logs it, encodes it and writes it to the named pipe,
        /// returning the pipe library's result code.
        /// </summary>
        public static int SendMsg(Dictionary<string, object> data, String strPipe)
        {
            StringBuilder strBuild = new StringBuilder();
            System.IO.StringWriter sw = new System.IO.StringWriter(strBuild);
            Microsoft.Live.Serialization.JsonWriter jsonWriter = new Microsoft.Live.Serialization.JsonWriter(sw);
            jsonWriter.WriteValue(data);

            string strLog = strBuild.ToString();
            // The log gets a copy in which Token is replaced by "***", so the caller's dictionary
            // and the bytes sent still hold the real token.
            if (data != null && data.ContainsKey("Token"))
            {
                Dictionary<string, object> logData = new Dictionary<string, object>(data);
                logData["Token"] = "***";
                strLog = DicToJsonString(logData);
            }
            CMyLog.Log(strLog);
 
            Byte[] bytes;
            int iRet = 0;
            // The same JSON text is sent as UTF-16 when CShowWnd reports Unicode use and as UTF-8
            // otherwise, so both ends must agree on the encoding.
            if (CShowWnd.IsUsedUnicode())
                bytes = Encoding.Unicode.GetBytes(strBuild.ToString());
            else
                bytes = Encoding.UTF8.GetBytes(strBuild.ToString());
            iRet = CPipeDLL.oSendMsg(strPipe, bytes);
            // A nonzero result is treated as a broken pipe: the pipe is reopened and the send is
            // tried once more, and the second result is returned.
            if (iRet != 0)
            {
                CPipeDLL.oOpenPipe(strPipe);
                iRet = CPipeDLL.oSendMsg(strPipe, bytes);
            }
            CMyLog.Log("sendmsg ret=" + iRet);
            return iRet;
        }

    }

}

/*
 * Drives a scripted test of a cloud-storage agent over named pipes, where each reply that arrives
 * on the server pipe triggers the next request. The sequence runs: authorize, list the root,
 * upload, rename, set the modified time, download, create a folder, move the file into it, then
 * query space and delete. Requests are dictionaries keyed by Type, Token and Event, sent through
 * CFyncCloudPipeDeal.SendMsg to the pipe name carried by the START message. State shared between
 * steps lives in fields: the token from AUTH_RESP, the uploaded file's ID, a folder ID and the
 * open search handle. Run only waits for the form to leave its initial connection state and then
 * tells the cloud pipe the client is ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LiveConnectDesktopSample
{
    /// <summary>
    /// Every step after construction starts from PipeCallBackServer, so apart from Run and Uninit
    /// the class only acts when messages arrive on the server pipe.
    /// </summary>
    class CTestSDKThread
    {
        private MainForm m_mf;
        private CPipeDeal m_pserver;
        private CFyncCloudPipeDeal m_cloudPipe;
        private string m_strServerName;
        /// <summary>
        /// Name of the agent's pipe, set only by the START message; it stays null until then.
        /// </summary>
        private string m_strCloudPipe;
        private CDWServerMgr m_dwMgr;
        private CDWServerMgr m_ulMgr;
        /// <summary>
        /// First holds the ID of the first non-folder entry seen in a listing, then is overwritten
        /// by the folder ID that CREATE_DIRECTORY_RESP reports; MOVEFILE_RESP deletes it as a
        /// folder.
        /// </summary>
        private string m_strOneFolder;
        /// <summary>
        /// ID of the uploaded file, taken from the finishing UPLOADING message and reused by the
        /// rename, time, download, move and delete steps.
        /// </summary>
        private string m_strFileID;
        /// <summary>
        /// Starts empty, which is what the AUTH request carries, and is replaced by the token in
        /// AUTH_RESP whatever that reply's ErrCode is.
        /// </summary>
        private string m_strToken;

        private string m_strUser;
        private string m_strKey;
        /// <summary>
        /// Search handle from the first listing reply, sent back in the FIND_NEXT and FIND_CLOSE
        /// requests.
        /// </summary>
        private int m_iFindIndex;
        public CTestSDKThread(MainForm pMF, string strPipeName, CFyncCloudPipeDeal pCloudPipe, string strUser, string strKey, bool bServer)
        {
            m_strUser = strUser;
            m_strKey = strKey;
            m_mf = pMF;
            m_strServerName = strPipeName;
            m_dwMgr = new CDWServerMgr();
            m_ulMgr = new CDWServerMgr();
            m_strToken = "";
            m_pserver = null;
            // Only a server instance opens the listening pipe and registers PipeCallBackServer;
            // without it this class never starts the test chain.
            if ( bServer )
                m_pserver = new CPipeDeal(strPipeName, PipeCallBackServer);
            m_cloudPipe = pCloudPipe;
        }

        public void Uninit()
        {
            // The agent pipe is closed only if a START message opened it.
            if (null != m_strCloudPipe)
            {
                CPipeDLL.oClosePipeHandle(m_strCloudPipe);
            }
            if(null != m_pserver)
                m_pserver.ClosePipe();
        }

        /// <summary>
        /// Dispatches one message from the pipe by its Type, compared in upper case, and starts the
        /// next step of the test. Any exception from reading the message or sending a reply,
        /// including a null Type, is logged and swallowed, so the return value is always 0.
        /// </summary>
        int PipeCallBackServer(int iCmd, IntPtr pBuf, int iBufLen, IntPtr pPipeName, IntPtr pCtx)
        {
            try
            {
                CMyLog.Log("PipeCallBackServer recv=" + Convert.ToString(iCmd, 16));
                dynamic msg = m_pserver.GetMsgResult(pBuf, iBufLen);
                CMyLog.OutputMsg(msg);
                string strType = msg.Type;
                switch (strType.ToUpper())
                {
                    case "START":
                        // Pauses one second before opening the agent pipe named in the message;
                        // authorization is then sent at once on that same pipe.
                        System.Threading.Thread.Sleep(1000);
                        m_strCloudPipe = msg.pipeName;
                        CPipeDLL.oOpenPipe(m_strCloudPipe);
                        Authorize(m_strCloudPipe, m_strUser, m_strKey);
                        break;
                    case "AUTH_RESP":
                        m_strToken = msg.Token;
                        // Only a zero ErrCode continues to the root listing; on failure the chain
                        // stops here.
                        if (true == (msg.ErrCode == 0))
                        {
                            SearchFile("/", 10);
                        }
                        else
                        {
                            CMyLog.Log("Auth fail.");
                        }
                        break;
                    case "FIND_FIRST_RESP":
                        // The delete test runs only for replies carrying Event 2, the value
                        // SearchFile sets. When any delete was requested, the callback pauses two
                        // seconds. The upload starts whatever the listing result, sending
                        // Test2.jpg with OverWrite false, the same name the delete test removes.
                        if (HandleSearchFileResp(msg, true, msg.Event == 2) > 0)
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                        UploadFile("", "");
                        break;
                    case "FIND_NEXT_RESP":
                        HandleSearchFileResp(msg, false, msg.Event == 2);
                        break;
                    case "DOWNLOAD_START_RESP":
                        string strResp = string.Format("DOWNLOAD_START_RESP id={0} , errcode={1}", msg.DownLoadID, msg.ErrCode);
                        CMyLog.Log(strResp);
                        // A DownLoadID of 0 is answered with a DOWNLOAD_CANCEL for that same ID.
                        if (msg.DownLoadID == 0)
                        {
                            var data = new Dictionary<string, object>();
                            data["Type"] = "DOWNLOAD_CANCEL";
                            data["Token"] = m_strToken;
                            data["Event"] = 123;
                            data["DownLoadID"] = msg.DownLoadID;
                            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
                        }
                        break;
                    case "DOWNLOADING":
                        string strDown = string.Format("DOWNLOADING id={0},total={1},transed={2}", msg.DownLoadID, msg.TotalSize, msg.TransedSize);
                        CMyLog.Log(strDown);
                        // Only the finishing progress message moves on, creating newDir under the
                        // root.
                        if (true == msg.IsFinish)
                        {
                            string strFinish = string.Format("DDOWNLOADING FINISH id={0},errcode={1}", msg.DownLoadID, msg.ErrCode);
                            CMyLog.Log(strFinish);
                            CreateDir("/", "newDir");
                        }
                        break;
                    case "UPLOADING":
                        if (true == msg.IsFinish)
                        {
                            // The uploaded file's ID is kept for every later step.
                            m_strFileID = msg.FileID;
                            RenameFile(m_strFileID,"newName.jpg");
                        }
                        break;
                    case "RENAME_RESP":
                        UpdateFileTime(m_strFileID, 0);
                        break;
                    case "MODIFIED_TIME_RESP":
                        DownloadFile(m_strFileID, "d:\\test_dn.jpg");
                        break;
                    case "MOVEFILE_RESP":
                        CMyLog.Log("MoveFile new="+msg.ID);
                        // Space is queried before and after the two permanent deletes, and all
                        // four requests go out back to back without waiting for DELETE_FILE_RESP.
                        GetSpace();
                        DeleteFile(m_strFileID, false);
                        DeleteFile(m_strOneFolder, true);
                        GetSpace();
                        break;
                    case "CREATE_DIRECTORY_RESP":

                        if (0 == msg.ErrCode)
                        {
                            // Event 6 is the value CreateDir sets, so only that request's reply
                            // moves the uploaded file into the new folder, whose ID replaces
                            // m_strOneFolder.
                            if (msg.Event == 6)
                            {
                                string strDirID = msg.ID;
                                m_strOneFolder = strDirID;
                                MoveFile(m_strFileID, strDirID);
                            }
                        }
                        else
                            CMyLog.Log("CREATE_DIRECTORY_RESP error=" + msg.ErrCode);
                        break;
                    case "DELETE_FILE_RESP":
                        break;
                    case "SPACE_RESP":
                        string strSpace = string.Format("SPACE_RESP total={0},free={1}", msg.TotalSize, msg.UsedSize);
                        CMyLog.Log(strSpace);
                        // Holds this callback for 60 seconds before it returns.
                        System.Threading.Thread.Sleep(60000);
                        break;
                    default:
                        break;

                }
            }
            catch (Exception e)
            {
                CMyLog.Log("CTestSDKThread handle msg fail ="+e.ToString());
            }
            return 0;
        }

        void GetSpace()
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "SPACE";
            data["Token"] = m_strToken;
            data["Event"] = 1234;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void CloseAgent()
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "STOP";
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        /// <summary>
        /// Processes one page of listing results and answers with the next search request. For the
        /// first page it stores the handle and asks for 10 more; for a later page, or an empty
        /// page, it sends FIND_CLOSE. A nonzero ErrCode sends nothing. It returns how many delete
        /// requests it issued; for example, a page holding Test2.jpg and newDir returns 2.
        /// </summary>
        int HandleSearchFileResp(IDictionary<string, object> data, bool bFirst, bool bDeleteTest)
        {
            int iFolder = 0;
            dynamic d = data;
            var data1 = new Dictionary<string, object>();
            if (0 == d.ErrCode)
            {
                if (false == bFirst)
                {
                    data1["Type"] = "FIND_CLOSE";
                    data1["handle"] = m_iFindIndex;
                }
                else
                {
                    m_iFindIndex = d.handle;
                }
                List<object> files = d.files;
                // Set after the branch so that both first-page and later-page requests carry the
                // stored handle.
                data1["handle"] = m_iFindIndex;
                if (0 == files.Count)
                {
                    data1["Type"] = "FIND_CLOSE";
                }
                else
                {

                    // On a later page Type stays FIND_CLOSE from above, so at most one FIND_NEXT
                    // is sent per search.
                    if (bFirst)
                    {
                        data1["Type"] = "FIND_NEXT";
                        data1["fileNum"] = 10;
                    }
                    foreach (dynamic f in files)
                    {
                        // Entries named Test2.jpg or newDir are deleted permanently, matching the
                        // name UploadFile uses and the folder the DOWNLOADING step creates.
                        if (bDeleteTest && (f.FileName == "Test2.jpg" || f.FileName == "newDir"))
                        {
                            DeleteFile(f.ID, f.bIsFolder);
                            iFolder++;
                        }

                        if (f.bIsFolder)
                        {
                        }
                        else
                        {
                            // Only the first non-folder entry is kept, and only when nothing has
                            // set m_strOneFolder earlier.
                            if (null == m_strOneFolder)
                            {
                                m_strOneFolder = f.ID;
                            }
                        }

                        CMyLog.Log("get file=" + f.FileName + " id=" + f.ID + " size=" + f.FileLen);
                    }
                }
            }
            if (data1.Count > 0)
            {
                // Every search request sent from here carries Event 1236.
                data1["Event"] = 1236;
                CFyncCloudPipeDeal.SendMsg(data1, m_strCloudPipe);
            }
            
            return iFolder;
        }
       
        /// <summary>
        /// Starts a listing of strDir; Event 2 is what turns on the delete test when
        /// FIND_FIRST_RESP arrives.
        /// </summary>
        void SearchFile(string strDir, int iFileNum)
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "FIND_FIRST";
            data["Path"] = strDir;
            data["fileNum"] = iFileNum;
            data["Token"] = m_strToken;
            data["Event"] = 2;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void DownloadFile(string strFileID, string strTo)
        {
            int iHandle = 1;
            int iEvent = 1;
            int iDownLoad = 1;
            // The three counters start at 1 and are passed by reference, so the handle and
            // download ID sent below are whatever AddDW leaves in them.
            m_dwMgr.AddDW(ref iEvent, ref iHandle, ref iDownLoad);
            var data = new Dictionary<string, object>();
            data["Type"] = "DOWNLOAD_START";
            data["Token"] = m_strToken;
            data["Event"] = 5;
            data["LocalFile"] = strTo;
            data["RemoteFile"] = strFileID;
            data["CallBackHandle"] = iHandle;
            data["DownLoadID"] = iDownLoad;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void MoveFile(string strFileID, string strToID)
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "MOVEFILE";
            data["Token"] = m_strToken;
            data["Event"] = 7;
            data["SrcFile"] = strFileID;
            data["DstFile"] = strToID;
            data["NewName"] = "NewXXXX";
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void CreateDir(string strParentID, string strName)
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "CREATE_DIRECTORY";
            data["Token"] = m_strToken;
            data["Event"] = 6;
            data["Path"] = strParentID;
            data["NewName"] = strName;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void RenameFile(string strFileID, string strNewName)
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "RENAME";
            data["Token"] = m_strToken;
            data["Event"] = 4;
            data["FileID"] = strFileID;
            data["NewName"] = strNewName;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void UpdateFileTime(string strFileID,long iTime)
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "MODIFIED_TIME";
            data["Token"] = m_strToken;
            data["Event"] = 4;
            data["FileID"] = strFileID;
            data["NewModifiedTime"] = iTime;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void DeleteFile(string strFileID, bool bIsFolder)
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "DELETE_FILE";
            data["Token"] = m_strToken;
            data["Event"] = 2222;
            data["IsFolder"] = bIsFolder;
            data["File"] = strFileID;
            // Every delete is requested as permanent.
            data["bPermenent"] = true;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);
        }

        void UploadFile(string strFrom, string strTo)
        {
            int iEvent = 1;
            int iUpLoad = 1;
            int iHandle = 1;
            // Uses the same by-reference setup as DownloadFile, but against the separate upload
            // manager.
            m_ulMgr.AddDW(ref iEvent, ref iHandle, ref iUpLoad);
            var data = new Dictionary<string, object>();
            data["Type"] = "UPLOAD_START";
            data["Token"] = m_strToken;
            data["Event"] = 3;
            data["LocalFile"] = "d:\\test.jpg";
            data["RemoteFile"] = "/";
            data["CallBackHandle"] = iHandle;
            data["OverWrite"] = false;
            data["FileName"] = "Test2.jpg";
            data["UploadID"] = iUpLoad;
            CFyncCloudPipeDeal.SendMsg(data, m_strCloudPipe);        
        }

        /// <summary>
        /// Sent to the pipe name given rather than m_strCloudPipe, though the START handler passes
        /// the same value.
        /// </summary>
        void Authorize(string strPipeName, string strUser, string strKey)
        {
            var data = new Dictionary<string, object>();
            data["Type"] = "AUTH";
            data["User"] = strUser;
            data["Password"] = strKey;
            data["Token"] = m_strToken;
            data["Event"] = 1;
            CFyncCloudPipeDeal.SendMsg(data, strPipeName);
        }
        public void Run()
        {
            // Polls every 200 ms while the form still reports eUIInit, then signals the cloud
            // pipe, if one was given, that this client is ready.
            while (MainForm.LiveConnState.eUIInit == m_mf.m_iConnected)
                System.Threading.Thread.Sleep(200);
             if (null != m_cloudPipe)
              m_cloudPipe.ClientReady();
            if (MainForm.LiveConnState.eConnSuccess != m_mf.m_iConnected)
                return;
        }
    }
}

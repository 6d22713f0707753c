/*
 * Tracks running cloud transfers by id and relays their progress to a named server pipe. Add
 * stores a per-id dictionary holding the caller's cancel handle, event value and the CMyDownDeal
 * under m_lock, then starts the transfer with this manager passed to the deal. DLProInfo and
 * DLFinish look that entry up through GetDLInfo, build a message dictionary and send it with
 * CFyncCloudPipeDeal.SendMsg; DLFinish also drops the entry. StopDownload finds the entry's deal
 * and cancels it. One instance handles either downloads or uploads, fixed by m_bDownload.
 */
using System;
using System.Collections.Generic;
using Microsoft.Live;
using System.Collections.Concurrent;

namespace LiveConnectDesktopSample
{
    class CMyDownDealMgr : IDownloadProgress
    {
        private String m_strServerPipe;
        private Object m_lock;
        private bool    m_bDownload;        //是不是下载 或许上传
        /// <summary>
        /// Every value is an IDictionary&lt;string, object&gt; with keys id, iCancel, deal and
        /// Event; all reads and writes after construction happen while m_lock is held.
        /// </summary>
        private IDictionary<Int64, Object> m_data;      //目前正在下载任务.主要是为了能找到   //key为wid  val为一个dict. dict里面包含 iCancel  Event  deal

        public CMyDownDealMgr( String strServerPipe, bool bDownload)
        {
            m_strServerPipe = strServerPipe;
            m_bDownload = bDownload;
            m_lock = new Object();
            m_data = new Dictionary<Int64, Object>();
        }

        public void Add(Int64 iCancel, Int64 iDWID, Int64 iEvent, LiveConnectSession ses, String strFrom, String strTo, String strFileName, bool bOverWrite)
        {
            String strLog = String.Format("download add id={0},cancel={1}", iDWID, iCancel);
            CMyLog.Log(strLog);
            
            CMyDownDeal deal = new CMyDownDeal(ses, this, iDWID);

            IDictionary<String, Object> dict = new Dictionary<String, Object>();
            dict["id"] = iDWID;
            dict["iCancel"] = iCancel;
            dict["deal"] = deal;
            dict["Event"] = iEvent;
            System.Threading.Monitor.Enter(m_lock);
            // The entry is stored before the transfer starts so that reports for this id can
            // already find its cancel handle and event.
            m_data[iDWID] = dict;       // 每次增加的时候都重置一下, 不用判断, 省事了
            System.Threading.Monitor.Exit(m_lock);

            // The direction is fixed per manager; strFileName and bOverWrite are only passed on
            // uploads.
            if(m_bDownload)
                deal.download(strFrom, strTo, 0);
            else
                deal.Upload(strFrom, strTo, 0, strFileName, bOverWrite);
        }

        /// <summary>
        /// Returns false and leaves iCancel and iEvent untouched when the id is unknown or its
        /// entry lacks iCancel; stored values are converted through their string form.
        /// </summary>
        public bool GetDLInfo(Int64 id, ref Int64 iCancel, ref Int64 iEvent)
        {
            bool bRet = false;
            System.Threading.Monitor.Enter(m_lock);
            String strLog = "GetDLInfo id=" + id;
            CMyLog.Log(strLog);

            try
            {
                if (m_data.ContainsKey(id))
                {
                    IDictionary<string, object> dict
                        = m_data[id] as IDictionary<string, object>;
                    if (dict != null && dict.ContainsKey("iCancel"))
                    {
                        Object obj = dict["iCancel"];
                        iCancel = Convert.ToInt64( obj.ToString());
                        Object obj2 = dict["Event"];
                        iEvent = Convert.ToInt64(obj2.ToString());
                        bRet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the Monitor.Exit below is still reached and
                // the lock released.
                CMyLog.Log(ex.Message);
                // no change
            }

            strLog = "end GetDLInfo id=" + id;
            CMyLog.Log(strLog);
            System.Threading.Monitor.Exit(m_lock);
            return bRet;
        }

        public void DLProInfo(Int64 idDW, Int64 iTotalBytes, Int64 iTransedBytes, double dProgress)
        {
            String strLog = String.Format("DLProInfo id={0}, dProgress={1}", idDW, dProgress);
            CMyLog.Log(strLog);

            // These defaults only matter if GetDLInfo fails, and then nothing is sent, so reports
            // for an unregistered or already finished id are dropped.
            Int64 iCancel = -1;
            Int64 iEvent = 0;
            if (GetDLInfo(idDW, ref iCancel, ref iEvent))
            {
                Dictionary<string, Object> dict = new Dictionary<string, Object>();
                if (m_bDownload)
                {
                    // Downloads and uploads use different id keys, DownLoadID versus UploadID, in
                    // the same message layout.
                    dict["Type"] = "DOWNLOADING";
                    dict["DownLoadID"] = idDW;
                }
                else
                {
                    dict["Type"] = "UPLOADING";
                    dict["UploadID"] = idDW;
                }

                dict["ErrCode"] = 0;
                dict["CallBackHandle"] = iCancel;
                dict["TotalSize"] = iTotalBytes;
                dict["TransedSize"] = iTransedBytes;
                dict["IsFinish"] = false;
                dict["Event"] = iEvent;
                CFyncCloudPipeDeal.SendMsg(dict, m_strServerPipe);
            }
        }

        public void DLFinish(Int64 idDW, Int64 lState, Int64 lTotalBytes, String strFileID, Object data)
        {
            String strLog = String.Format("DLFinish id={0}, lState={1}", idDW, lState);
            CMyLog.Log(strLog);

            Int64 iCancel = -1;
            Int64 iEvent = 0;
            if (GetDLInfo(idDW, ref iCancel, ref iEvent))
            {
                Dictionary<string, Object> dict = new Dictionary<string, Object>();
                if (m_bDownload)
                {
                    dict["Type"] = "DOWNLOADING";
                    dict["DownLoadID"] = idDW;
                }
                else
                {
                    dict["Type"] = "UPLOADING";
                    dict["UploadID"] = idDW;
                    // Only uploads report the resulting file id and file info.
                    dict["FileID"] = strFileID;
                    dict["FileInfo"] = data;
                }
                dict["Event"] = iEvent;
                dict["ErrCode"] = lState;
                dict["CallBackHandle"] = iCancel;
                dict["IsFinish"] = true;
                dict["TotalSize"] = lTotalBytes;
                // A finish report sets the transferred size equal to the total, and ErrCode
                // carries lState.
                dict["TransedSize"] = lTotalBytes;
                CFyncCloudPipeDeal.SendMsg(dict, m_strServerPipe);
                // The entry is removed only after the message is sent and only when it was found;
                // this is the sole place entries leave m_data.
                System.Threading.Monitor.Enter(m_lock);
                m_data.Remove(idDW);
                System.Threading.Monitor.Exit(m_lock);
            }
        }

        public bool StopDownload(Int64 id)
        {
            bool bRet = false;
            System.Threading.Monitor.Enter(m_lock);
            String strLog = "Remove id=" + id;
            CMyLog.Log(strLog);

            try
            {
                if (m_data.ContainsKey(id))
                {
                    IDictionary<string, object> dict
                        = m_data[id] as IDictionary<string, object>;
                    if (dict != null && dict.ContainsKey("iCancel"))
                    {
                        // The deal is cancelled through dynamic dispatch; the entry stays in
                        // m_data until a DLFinish for this id removes it, and a failed call is
                        // logged and returns false.
                        Object obj = dict["deal"];
                        ((dynamic)obj).CancelDeal();
                        bRet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                CMyLog.Log(ex.Message);
                // no change
            }

            strLog = "end Remove id=" + id;
            CMyLog.Log(strLog);
            System.Threading.Monitor.Exit(m_lock);
            return bRet;
        }
    }
}

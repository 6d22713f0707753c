/*
 * CMyDownDeal moves one file between local disk and the cloud drive on a thread of its own, and a
 * download can resume at a byte offset. download and Upload store their arguments in fields, make
 * a new cancellation source and start dl or ul, which read those fields back. The workers stream
 * the data and send progress through Report, which this class implements for itself. They finish
 * by setting IsFinish and calling DLFinish with status 0 on success or 2 on failure; status 1
 * means starting the thread threw. CMyLiveExecuteResult lets another thread wait for one
 * asynchronous call's outcome.
 */
namespace LiveConnectDesktopSample
{
    using Microsoft.Live;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using System.Text;
    using System.Runtime.CompilerServices;
    /// <summary>
    /// Carries either the exception or the result of one call back to a thread blocked on mEvent;
    /// the event starts unsignalled, so WaitOne blocks until a continuation sets it, as
    /// MainForm.ExecuteLive does.
    /// </summary>
    public class CMyLiveExecuteResult
    {
        public AutoResetEvent mEvent;
        public Exception ex;
        public LiveOperationResult liveResult;
        public CMyLiveExecuteResult()
        {
            this.mEvent = new AutoResetEvent(false);
        }
    }
    /// <summary>
    /// The fields hold the arguments of the latest download or Upload call, and the worker thread
    /// reads them from there rather than taking parameters.
    /// </summary>
    public class CMyDownDeal : IProgress<LiveOperationProgress>
    {
        private LiveConnectSession m_session;
        private LiveConnectClient m_liveConnectClient;

        private string m_strSrcFile;
        private string m_toFile;
        private string m_strName;
        private long m_iOffset;
        private CancellationTokenSource m_cancel;
        private IProgress<LiveOperationProgress> m_progress;
        private IDownloadProgress m_pPro;
        /// <summary>
        /// Passed back unchanged in every DLProInfo and DLFinish call, so the callback can tell
        /// transfers apart.
        /// </summary>
        private long m_dwID;
        private bool m_bOverWrite;
        public CMyDownDeal(LiveConnectSession s, IDownloadProgress pPro, long idwID)
        {
            this.m_session = s;
            this.m_dwID = idwID;
            this.m_pPro = pPro;
        }
        /// <summary>
        /// Only signals the token: dl checks it between chunks and ul hands it to UploadAsync.
        /// m_cancel is created in download or Upload, so one of them must have run first.
        /// </summary>
        public void CancelDeal()
        {
            this.m_cancel.Cancel();
        }
        public void download(string strSrc, string toFile, long iOffset)
        {
            try
            {

                // Cleared before the thread starts, so anyone polling IsFinish sees the transfer
                // as running at once.
                this.IsFinish = false;
                this.m_strSrcFile = strSrc;
                this.m_toFile = toFile;
                this.m_iOffset = iOffset;
                this.m_cancel = new CancellationTokenSource();
                // Progress goes to this object's Report, which forwards it to m_pPro.
                this.m_progress = this;
                Thread t = new Thread(new ThreadStart(dl));
                t.Start();
            }
            catch (Exception e)
            {
                CMyLog.Log("download " + e.Message);
                if (this.m_pPro != null)
                    this.m_pPro.DLFinish(this.m_dwID, 1, 0, null, null);
                this.IsFinish = true;
            }
            /* string toFile - NPT saving disk path*/
        }


        public bool IsFinish { get; private set; }

        /// <summary>
        /// Download
        /// </summary>
        public async void dl()
        {

            bool bDeal = true;
            long iLen = 0;
            string FileID = "";
            Stream sWrite = null;
            try
            {
                this.m_liveConnectClient = new LiveConnectClient(this.m_session);
                FileID = MainForm.GetFileIDOfPath(this.m_strSrcFile);
                // For example, "/file.abc" becomes "file.abc/content", because GetFileIDOfPath
                // strips the leading slash.
                FileID += "/content";
                // OpenOrCreate keeps the bytes before the offset; the rest is cut and written anew
                // from there.
                sWrite = new FileStream(this.m_toFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                // Cuts the file at the offset, so with offset 0 any old content is discarded and
                // the write starts at byte 0.
                sWrite.SetLength(this.m_iOffset);
                sWrite.Seek(this.m_iOffset, SeekOrigin.Begin);
                using (sWrite)
                {
                    LiveOperationResult result = await this.m_liveConnectClient.GetAsync(FileID);

                    dynamic resultData = result.Result;
                    string Url = resultData.location;
                    HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(Url);
                    myHttpWebRequest.KeepAlive = true;
                    // A Range header is sent only when resuming; with offset 5000 the server is
                    // asked for bytes 5000 onward, so ContentLength is the remaining length, not
                    // the whole file.
                    if (this.m_iOffset > 0)
                        myHttpWebRequest.AddRange(this.m_iOffset);

                    Stream stream = myHttpWebRequest.GetResponse().GetResponseStream();
                    HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
                    // ContentLength is -1 when the server sends no length; the count check below
                    // then fails and the transfer reports status 2.
                    iLen = myHttpWebResponse.ContentLength;
                    long iReadLen = 0;
                    // The buffer holds 1,024,000 bytes, and each chunk read triggers one progress
                    // report.
                    int bufferSize = 1024 * 1000;
                    Byte[] streamByte = new Byte[bufferSize]; int sd;
                    using (stream)
                    {
                        while (!this.m_cancel.Token.IsCancellationRequested)
                        {
                            sd = stream.Read(streamByte, 0, bufferSize);
                            if (sd <= 0)
                                break;

                            sWrite.Write(streamByte, 0, sd);
                            iReadLen += sd;
                            // Progress counts only the bytes of this response, from the offset on,
                            // against this response's length.
                            this.m_progress.Report(new LiveOperationProgress(iReadLen, iLen));
                        }
                    }

                    // Success needs the byte count to match the response length and no cancel; on
                    // cancel the partial file stays on disk, since it is only closed.
                    if ((iReadLen != iLen) || this.m_cancel.Token.IsCancellationRequested)
                        bDeal = false;

                }

            }
            catch (System.Exception e)
            {
                bDeal = false;
                CMyLog.Log("dl"+e.Message);

            }
            // Covers the case where an exception came before the using block took the stream.
            if (sWrite != null)
                sWrite.Close();
            this.IsFinish = true;
            if (this.m_pPro != null)
                this.m_pPro.DLFinish(this.m_dwID, bDeal ? 0 : 2, iLen, null, null);

        }
        /// <summary>
        /// A target of "/" stands for the drive root; any other target path goes through
        /// GetFileIDOfPath, which strips leading slashes.
        /// </summary>
        public void Upload(string strSrc, string toFile, long iOffset, string strFileName,bool bOverWrite)
        {
            /*strSrc=source file path to upload*/
            /* toFile == targe skydrive file path */
            try
            {
                this.IsFinish = false;
                this.m_strName = strFileName;
                this.m_strSrcFile = strSrc;
                this.m_toFile = toFile;
                this.m_iOffset = iOffset;
                this.m_bOverWrite = bOverWrite;
                if (this.m_toFile == "/")
                {
                    this.m_toFile = "/me/skydrive";
                }
                else
                {
                    this.m_toFile = MainForm.GetFileIDOfPath(toFile);
                }

                this.m_cancel = new CancellationTokenSource();
                this.m_progress = this;
                Thread t = new Thread(new ThreadStart(ul));
                t.Start();
            }
            catch (Exception e)
            {
                if (this.m_pPro != null)
                    this.m_pPro.DLFinish(this.m_dwID, 1, 0, "", null);
                this.IsFinish = true;
                CMyLog.Log("ul" + e.Message);
            }
        }
        /// <summary>
        /// Uploads the whole local file under m_strName into the target folder, then reads the new
        /// item back so its info can go to the callback in listing form.
        /// </summary>
        public async void ul()
        {
            bool bDeal = true;
            String strID = "";
            this.m_liveConnectClient = new LiveConnectClient(this.m_session);
            IDictionary<string, object> UploadData=null;
            try
            {
                using (Stream sr = new FileStream(this.m_strSrcFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (sr == null)
                    {
                        throw new Exception("Unable to open the file selected to upload.");
                    }

                    // By default an existing item of the same name is kept; m_bOverWrite opts into
                    // replacing it.
                    OverwriteOption OverWrite = OverwriteOption.DoNotOverwrite; //do not overwrite already exists
                    if (this.m_bOverWrite)
                        OverWrite=OverwriteOption.Overwrite;
                    LiveOperationResult uploadResult = await this.m_liveConnectClient.UploadAsync(this.m_toFile,this.m_strName, sr,OverWrite ,
                    this.m_cancel.Token, this.m_progress);
                    CMyLog.Log(uploadResult.RawResult);

                    dynamic resultData = uploadResult.Result;
                    strID = resultData.id;
                    // Fetches the new item by the id from the upload result so FileInfoTrans2Own
                    // gets the item's fields.
                    LiveOperationResult result = await this.m_liveConnectClient.GetAsync(strID);
                    if (result != null)
                        UploadData = MainForm.FileInfoTrans2Own(result);
                }
            }
            catch (System.Exception e)
            {
                bDeal = false;
                CMyLog.Log("ul2 "+e.Message);
            }
            this.IsFinish = true;
            if (this.m_pPro != null)
                this.m_pPro.DLFinish(this.m_dwID, bDeal ? 0 : 2, this.TotalBytes, strID, UploadData);

        }
        public long TotalBytes { get; private set; }
        public long TransedBytes { get; private set; }
        /// <summary>
        /// Report between  
        /// </summary>
        public void Report(LiveOperationProgress value)
        {
            Debug.Write("DLoadProgress value=" + value.ProgressPercentage + " id=" + this.m_dwID + "\r\n");
            this.TotalBytes = value.TotalBytes;
            if (this.m_pPro != null)
                this.m_pPro.DLProInfo(this.m_dwID, value.TotalBytes, value.BytesTransferred, (long)value.ProgressPercentage);
        }

    }
}

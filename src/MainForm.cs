/*
 * Signs in to the cloud drive and turns its REST calls into blocking methods for the rest of the
 * helper. Sign-in runs on a background thread, using a refresh token, an authorization code, or a
 * direct request for the sign-in page, and leaves its outcome in m_iConnected for callers to poll.
 * The refresh token lives only in memory and reaches the auth client through the
 * IRefreshTokenHandler methods. Each drive method turns a path into an item id with
 * GetFileIDOfPath and runs the call through ExecuteLive, which waits on an event and returns null
 * on failure; callers turn that null into false, "" or an error code. CMyLog writes to debug
 * output, and CShowWnd holds fixed switches.
 */
namespace LiveConnectDesktopSample
{
    using Microsoft.Live;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;


    internal class CMyLog
    {
        /// <summary>
        /// Goes only to debug output, with CRLF line ends; nothing is kept.
        /// </summary>
        public static void Log(string strLog)
        {
            Debug.Write(strLog + "\r\n");
        }
        /// <summary>
        /// Writes one "recv key=value" line per entry; null data is skipped and any error while
        /// formatting is swallowed.
        /// </summary>
        public static void OutputMsg(IDictionary<string, object> data)
        {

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
    /// The helper's (normally hidden) main window: it signs in to the cloud drive and makes the
    /// blocking drive calls that the pipe handlers ask for. Before sign-in every drive call fails.
    /// </summary>
    public class MainForm : Form, IRefreshTokenHandler
    {
        /// <summary>
        /// eUIInit lasts until the form loads and eConnNone follows; eConnBegin holds during
        /// sign-in, which then ends in one of the last three states.
        /// </summary>
        public enum LiveConnState { eUIInit, eConnNone, eConnBegin, eConnSuccess, eConnFail, eConnTokenInvalid }

        private const string ClientId = "000000004412A7C5";
        /// <summary>
        /// The same scope list is used for both login addresses built below.
        /// </summary>
        private static readonly string[] scopes = new string[] { "wl.signin", "wl.basic", "wl.offline_access", "wl.skydrive_update" };

        /// <summary>
        /// Written by the sign-in thread; other code polls it to learn how sign-in ended.
        /// </summary>
        public LiveConnState m_iConnected = LiveConnState.eUIInit;
        private LiveAuthClient m_authClient;
        private LiveConnectClient m_liveConnectClient;
        /// <summary>
        /// Held only in memory: SaveRefreshTokenAsync stores what the auth client hands over, and
        /// RetrieveRefreshTokenAsync gives it back when the client initializes.
        /// </summary>
        private string m_strRefreshToken = "";

        public MainForm()
        {
            // Passing this makes the form the auth client's refresh-token handler.
            this.m_authClient = new LiveAuthClient(ClientId, this);
            this.Load += new EventHandler(this.MainForm_Load);
        }

        public LiveConnectSession AuthSession { get; private set; }

        /// <summary>
        /// Hide is queued with BeginInvoke so it runs after the form is shown; the window stays
        /// hidden while IsShowMainWnd returns false, as it always does in CShowWnd.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            this.m_iConnected = LiveConnState.eConnNone;
            if (!CShowWnd.IsShowMainWnd())
                this.BeginInvoke(new MethodInvoker(this.Hide));
        }

        /// <summary>
        /// Lets a thread other than the UI thread close the form by queuing Close onto the UI
        /// thread.
        /// </summary>
        public void CloseInThread()
        {
            this.BeginInvoke(new MethodInvoker(this.Close));
        }

        public Task SaveRefreshTokenAsync(RefreshTokenInfo tokenInfo)
        {
            this.m_strRefreshToken = tokenInfo.RefreshToken;
            return Task.FromResult(0);
        }

        public Task<RefreshTokenInfo> RetrieveRefreshTokenAsync()
        {
            return Task.FromResult(new RefreshTokenInfo(this.m_strRefreshToken));
        }

        /// <summary>
        /// Returns the token only while a session exists, otherwise "".
        /// </summary>
        public string GetRefreshToken()
        {
            return (this.AuthSession == null) ? "" : this.m_strRefreshToken;
        }

        /// <summary>
        /// The sign-in address, with its redirect going to the agent's listener on that port.
        /// </summary>
        public string GetLoginUrl(int iPort)
        {
            // Replaces every redirect_uri parameter up to the next '&'; port 8080 gives
            // redirect_uri=http%3A%2F%2Flocalhost%3A8080%2F.
            string strRedirect = "redirect_uri=" + Uri.EscapeDataString("http://localhost:" + iPort + "/");
            return Regex.Replace(this.m_authClient.GetLoginUrl(scopes), "redirect_uri=[^&]*", strRedirect);
        }

        /// <summary>
        /// Sets eConnBegin, then signs in on a new thread: with the refresh token, else with the
        /// code, else through the sign-in page without a window. Ends in eConnSuccess, eConnFail or
        /// eConnTokenInvalid.
        /// </summary>
        public void signinLiveThread(string strCode, string strToken)
        {
            // Set before the thread starts, so a caller polling right after this returns never
            // sees an earlier outcome.
            this.m_iConnected = LiveConnState.eConnBegin;
            Thread t = new Thread(() => this.signinLive(strCode, strToken));
            t.IsBackground = true;
            t.Start();
        }

        private void signinLive(string strCode, string strToken)
        {
            // Drops any earlier session, so a failed attempt ends in eConnFail instead of keeping
            // an old session.
            this.SetSession(null);
            try
            {
                if (!String.IsNullOrEmpty(strToken))
                {
                    // Stored first because IntializeAsync reads it back through
                    // RetrieveRefreshTokenAsync.
                    this.m_strRefreshToken = strToken;
                    this.SetSession(this.m_authClient.IntializeAsync().Result.Session);
                    if (this.AuthSession == null)
                    {
                        // Returning here skips the final assignment, so eConnTokenInvalid stays
                        // set.
                        this.m_iConnected = LiveConnState.eConnTokenInvalid;
                        return;
                    }
                }
                else if (!String.IsNullOrEmpty(strCode))
                {
                    // Result blocks this background thread; failures arrive wrapped, which is why
                    // the log uses GetBaseException.
                    this.SetSession(this.m_authClient.ExchangeAuthCodeAsync(strCode).Result);
                }
                else if (CShowWnd.IsAutoWeb())
                {
                    // The sign-in page is asked for directly and its redirect read, not followed.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.m_authClient.GetLoginUrl(scopes));
                    // The redirect is not followed; the Location header carries the address whose
                    // query AuthResult parses.
                    request.AllowAutoRedirect = false;
                    using (WebResponse response = request.GetResponse())
                    {
                        AuthCompletedCallback callback = new AuthCompletedCallback(this.AuthCompleted);
                        // The callback runs synchronously on this thread, so any session it sets
                        // is in place before the final state is chosen.
                        callback(new AuthResult(new Uri(response.Headers["Location"])));
                    }
                }
            }
            catch (Exception e)
            {
                CMyLog.Log("signin fail " + e.GetBaseException().Message);
            }
            // If no branch set a session, for example with no token, no code and IsAutoWeb false,
            // the result is eConnFail.
            this.m_iConnected = (this.AuthSession != null) ? LiveConnState.eConnSuccess : LiveConnState.eConnFail;
        }

        private void AuthCompleted(AuthResult result)
        {
            // With a code, exchanges it for a session; otherwise it logs the error and the session
            // stays null.
            if (result.AuthorizeCode != null)
                this.SetSession(this.m_authClient.ExchangeAuthCodeAsync(result.AuthorizeCode).Result);
            else
                CMyLog.Log("auth fail " + result.ErrorCode + " " + result.ErrorDescription);
        }

        private void SetSession(LiveConnectSession session)
        {
            this.AuthSession = session;
            // The client is rebuilt for each session; null makes every ExecuteLive call return
            // null.
            this.m_liveConnectClient = (session == null) ? null : new LiveConnectClient(session);
        }

        /// <summary>
        /// Starts one drive call and waits for it; null when not signed in or the call failed.
        /// </summary>
        private LiveOperationResult ExecuteLive(Func<LiveConnectClient, Task<LiveOperationResult>> fnCall)
        {
            // The client is read once into a local, so a SetSession on another thread cannot swap
            // it in the middle of a call.
            LiveConnectClient client = this.m_liveConnectClient;
            if (client == null)
                return null;
            CMyLiveExecuteResult res = new CMyLiveExecuteResult();
            // The continuation runs whether the task fails or succeeds; it records the base
            // exception or the result, then signals.
            fnCall(client).ContinueWith(t =>
            {
                if (t.Exception != null)
                    res.ex = t.Exception.GetBaseException();
                else
                    res.liveResult = t.Result;
                res.mEvent.Set();
            });
            // The calling thread blocks here until the continuation has set the event.
            res.mEvent.WaitOne();
            if (res.ex != null)
                CMyLog.Log("live call fail " + res.ex.Message);
            return res.liveResult;
        }

        /// <summary>
        /// "" or "/" maps to the root "me/skydrive"; any other path loses its leading slashes, so
        /// "/folder.abc" becomes "folder.abc".
        /// </summary>
        public static string GetFileIDOfPath(string strPath)
        {
            if (String.IsNullOrEmpty(strPath) || strPath == "/")
                return "me/skydrive";
            return strPath.TrimStart('/');
        }

        /// <summary>
        /// Drive time text, such as 2026-01-31T08:30:00+0000, as seconds since 1970 UTC.
        /// </summary>
        public static long TransTimeString(string strTime)
        {
            // The offset in the text is applied, so the result is always UTC seconds.
            return DateTimeOffset.Parse(strTime, CultureInfo.InvariantCulture).ToUnixTimeSeconds();
        }

        /// <summary>
        /// One item in the form that CMyFileFinder.GetItem gives the listing.
        /// </summary>
        public static IDictionary<string, object> FileInfoTrans2Own(LiveOperationResult result)
        {
            CMyFileFinder finder = new CMyFileFinder();
            List<object> list = new List<object>();
            // Wraps the single result in a one-item list so the listing conversion can handle it,
            // then takes the first converted entry; list[0] needs GetItem to have added one.
            finder.GetItem(finder.AddItem(new List<object> { result.Result }), list, 1);
            return (IDictionary<string, object>)list[0];
        }

        public void GetUserInfo(ref string strId, ref string strName)
        {
            LiveOperationResult result = this.ExecuteLive(c => c.GetAsync("me"));
            if (result != null)
            {
                // On failure the ref arguments keep the values the caller passed in.
                strId = (string)result.Result["id"];
                strName = (string)result.Result["name"];
            }
        }

        /// <summary>The raw item list of a folder, or null.</summary>
        public List<object> SearchFiles(string strPath)
        {
            LiveOperationResult result = this.ExecuteLive(c => c.GetAsync(GetFileIDOfPath(strPath) + "/files"));
            // The "data" field holds the folder's children.
            return (result == null) ? null : (List<object>)result.Result["data"];
        }

        public IDictionary<string, object> GetFileInfo(string strPath, ref int iRet)
        {
            LiveOperationResult result = this.ExecuteLive(c => c.GetAsync(GetFileIDOfPath(strPath)));
            // 1 means failure and 0 means success.
            iRet = (result == null) ? 1 : 0;
            return (result == null) ? null : FileInfoTrans2Own(result);
        }

        public bool AddDir(string strPath, string strName, string strDescription, ref string strNewId)
        {
            Dictionary<string, object> folder = new Dictionary<string, object>();
            folder["name"] = strName;
            folder["description"] = strDescription;
            // A POST to the parent folder creates the child folder; strNewId is changed only on
            // success.
            LiveOperationResult result = this.ExecuteLive(c => c.PostAsync(GetFileIDOfPath(strPath), folder));
            if (result == null)
                return false;
            strNewId = (string)result.Result["id"];
            return true;
        }

        public bool RenameFile(string strId, string strName)
        {
            Dictionary<string, object> file = new Dictionary<string, object>();
            file["name"] = strName;
            // A PUT that carries only the name renames the item.
            return this.ExecuteLive(c => c.PutAsync(GetFileIDOfPath(strId), file)) != null;
        }

        /// <summary>The moved item's id, or "" when the move failed.</summary>
        public string MoveFile(string strSrc, string strDst)
        {
            LiveOperationResult result = this.ExecuteLive(c => c.MoveAsync(GetFileIDOfPath(strSrc), GetFileIDOfPath(strDst)));
            // The destination path is turned into a folder id the same way as the source.
            return (result == null) ? "" : (string)result.Result["id"];
        }

        public bool DeleteDir(string strId)
        {
            // Deletes whatever item the id names, after the same path conversion.
            return this.ExecuteLive(c => c.DeleteAsync(GetFileIDOfPath(strId))) != null;
        }

        /// <summary>Sets the item's client time; lTime is in seconds since 1970 UTC.</summary>
        public bool UpdateModifyTime(string strId, long lTime)
        {
            Dictionary<string, object> file = new Dictionary<string, object>();
            // Formatted as UTC date and time followed by a literal +0000.
            file["client_updated_time"] = DateTimeOffset.FromUnixTimeSeconds(lTime).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "+0000";
            return this.ExecuteLive(c => c.PutAsync(GetFileIDOfPath(strId), file)) != null;
        }

        public bool GetSpace(ref long lTotal, ref long lUsed)
        {
            LiveOperationResult result = this.ExecuteLive(c => c.GetAsync("me/skydrive/quota"));
            if (result == null)
                return false;
            lTotal = Convert.ToInt64(result.Result["quota"]);
            // Used space is quota minus available; a quota of 100 with 30 available gives 70.
            lUsed = lTotal - Convert.ToInt64(result.Result["available"]);
            return true;
        }
    }
    /// <summary>
    /// Fixed switches: with these values the main window stays hidden, and sign-in without a token
    /// or code requests the sign-in page directly.
    /// </summary>
    internal class CShowWnd
    {
        public static bool IsShowWnd()
        {
            return false;
        }
        public static bool IsShowMainWnd()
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

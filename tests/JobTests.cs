/*
 * Runs helper requests end to end over the pipe and checks both the answers and the drive state
 * that results. JobTests shares one helper, signed in once by the SignedInHelper class fixture.
 * Because of that, the tests see each other's items, so each one works inside fresh folders with
 * random names. OwnHelperTests starts a helper for each test that needs one that is not signed in,
 * is stopped, or is tied to another agent process. IDs returned by the helper are passed back as
 * paths, both with and without a leading slash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LiveConnectDesktopSample.Tests
{
    /// <summary>One helper, signed in through the sign-in page (AUTH with neither code nor token).</summary>
    public class SignedInHelper : IDisposable
    {
        /// <summary>
        /// Creating this field starts the helper and waits for its START message.
        /// </summary>
        internal readonly Agent Agent = new Agent();

        public SignedInHelper()
        {
            // If this fails, every test in JobTests fails with it, because they all share this
            // fixture.
            Assert.Equal(0, Agent.Ask("AUTH").ErrCode);
        }

        public void Dispose()
        {
            Agent.Dispose();
        }
    }

    /// <summary>The helper's jobs, each against the drive stand-in, with the drive's state checked.</summary>
    public class JobTests : IClassFixture<SignedInHelper>
    {
        private readonly Agent A;

        public JobTests(SignedInHelper helper)
        {
            A = helper.Agent;
        }

        private string NewFolder(string strParent)
        {
            // The name is 32 random hex digits, so folders never clash. The returned ID doubles as
            // the folder's path.
            dynamic resp = A.Ask("CREATE_DIRECTORY", "Path", strParent, "NewName", Guid.NewGuid().ToString("N"));
            Assert.Equal(0, resp.ErrCode);
            Assert.Equal(resp.ID, resp.DirInfo["ID"]);
            Assert.True(resp.DirInfo["bIsFolder"]);
            return resp.ID;
        }

        private List<dynamic> Items(string strPath)
        {
            // Only the first 1000 entries are read, and the handle is closed at once. No FIND_NEXT
            // is sent.
            dynamic resp = A.Ask("FIND_FIRST", "Path", strPath, "fileNum", 1000);
            A.Ask("FIND_CLOSE", "handle", resp.handle);
            return ((List<object>)resp.files).Cast<dynamic>().ToList();
        }

        private List<string> Names(string strPath)
        {
            return Items(strPath).Select(f => (string)f.FileName).ToList();
        }

        private dynamic Upload(byte[] bytes, string strRemote, string strName)
        {
            string strLocal = Path.GetTempFileName();
            File.WriteAllBytes(strLocal, bytes);
            // UploadID and CallBackHandle are 1 on every call, so callers run one upload at a
            // time.
            Assert.Equal(0, A.Ask("UPLOAD_START", "LocalFile", strLocal, "RemoteFile", strRemote, "FileName", strName, "UploadID", 1, "CallBackHandle", 1).ErrCode);
            int iProgress;
            dynamic done = A.Finish("UPLOADING", out iProgress);
            // Even a 10-byte upload must report at least one progress message before its final
            // message.
            Assert.True(iProgress > 0);
            return done;
        }

        private static byte[] RandomBytes(int iLen)
        {
            byte[] bytes = new byte[iLen];
            // Random content makes a truncated or stale copy fail the byte comparisons.
            new Random().NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void Start_NamesTheHelpersPipe()
        {
            Assert.Equal(A.Helper.Id, A.Start.PID);
            // For example, a helper with process id 4242 must name its pipe
            // "__FYNC_SERVER_4242__".
            Assert.Equal("__FYNC_SERVER_" + A.Helper.Id + "__", A.Start.pipeName);
        }

        [Fact]
        public void GetUrl_RedirectsToTheGivenPort_WithACodeThatSignsIn()
        {
            // A plain socket, not HttpWebRequest: that one leaves Mono's timer thread running in
            // this process, which now and then crashes the test runner as it exits.
            Uri url = new Uri((string)A.Ask("GET_URL", "User", "u", "Port", "5123").Url);
            string strLocation;
            using (TcpClient client = new TcpClient(url.Host, url.Port))
            {
                // HTTP/1.0 makes the server close the connection after answering, so ReadToEnd
                // returns.
                byte[] request = Encoding.ASCII.GetBytes("GET " + url.PathAndQuery + " HTTP/1.0\r\nHost: " + url.Authority + "\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                strLocation = Regex.Match(new StreamReader(client.GetStream()).ReadToEnd(), "Location: (\\S+)").Groups[1].Value;
            }
            // The redirect must go to localhost on the Port given in GET_URL, which here is 5123.
            Assert.StartsWith("http://localhost:5123/?code=", strLocation);
            // The code taken from the redirect must be accepted by AUTH with ErrCode 0.
            Assert.Equal(0, A.Ask("AUTH", "Code", new AuthResult(new Uri(strLocation)).AuthorizeCode).ErrCode);
        }

        [Fact]
        public void AuthAndToken_SignInByPageAndByTheRefreshToken()
        {
            dynamic auth = A.Ask("AUTH");
            Assert.Equal(0, auth.ErrCode);
            Assert.Equal("user.1", auth.UserId);
            Assert.Equal("Drive User", auth.UserName);
            // TOKEN must return the same token that AUTH returned.
            string strToken = A.Ask("TOKEN").Token;
            Assert.Equal(auth.Token, strToken);
            // Signing in again with that token must succeed and yield a token.
            dynamic again = A.Ask("AUTH", "Token", strToken);
            Assert.Equal(0, again.ErrCode);
            Assert.NotEmpty(again.Token);
        }

        [Fact]
        public void IsConnected_WhenSignedIn()
        {
            Assert.Equal(0, A.Ask("IS_CONNECTED").ErrCode);
        }

        [Fact]
        public void Listing_PagesThroughAFolder()
        {
            string strFolder = NewFolder("/");
            // The second subfolder is addressed with a leading slash and the others without it.
            // All three must land in the same folder.
            List<string> made = new List<string> { NewFolder(strFolder), NewFolder("/" + strFolder), NewFolder(strFolder) };
            // With pages of 2 and three items, the first page must hold 2 and FIND_NEXT the
            // remaining 1.
            dynamic first = A.Ask("FIND_FIRST", "Path", "/" + strFolder, "fileNum", 2);
            Assert.Equal(0, first.ErrCode);
            dynamic next = A.Ask("FIND_NEXT", "handle", first.handle, "fileNum", 2);
            // The handle is closed before the count assertions, so a failed assertion does not
            // leave it open.
            Assert.Equal(0, A.Ask("FIND_CLOSE", "handle", first.handle).ErrCode);
            Assert.Equal(2, first.files.Count);
            Assert.Equal(1, next.files.Count);
            List<object> files = first.files;
            files.AddRange((List<object>)next.files);
            // The IDs are sorted because the order of the pages is not checked.
            Assert.Equal(made.OrderBy(s => s), files.Select(f => (string)((dynamic)f).ID).OrderBy(s => s));
        }

        [Fact]
        public void FindFirst_OnAnUnknownFolder_AnswersMinusOne()
        {
            dynamic resp = A.Ask("FIND_FIRST", "Path", "/folder.none", "fileNum", 10);
            Assert.Equal(-1, resp.ErrCode);
            // An unknown folder must give -1 both as ErrCode and as the handle.
            Assert.Equal(-1, resp.handle);
        }

        [Fact]
        public void Upload_AddsAFile_AndReplacesItsContentByFileId()
        {
            string strFolder = NewFolder("/");
            dynamic done = Upload(RandomBytes(300000), "/" + strFolder, "a.bin");
            Assert.Equal(0, done.ErrCode);
            Assert.Equal("a.bin", done.FileInfo["FileName"]);
            string strId = done.FileID;
            // Passing the file's ID as RemoteFile with an empty name must replace the content in
            // place.
            dynamic replaced = Upload(RandomBytes(1000), "/" + strId, "");
            Assert.Equal(0, replaced.ErrCode);
            // The ID and the name must stay the same, the length must become 1000, and the folder
            // must still hold only a.bin.
            Assert.Equal(strId, replaced.FileID);
            dynamic info = A.Ask("FILE_INFO", "FilePath", strId);
            Assert.Equal(0, info.ErrCode);
            Assert.Equal("a.bin", info.FileInfo["FileName"]);
            Assert.Equal(1000, info.FileInfo["FileLen"]);
            Assert.Equal(new List<string> { "a.bin" }, Names(strFolder));
        }

        [Fact]
        public void Upload_OverAnExistingName_EndsWithErrCode2()
        {
            string strFolder = NewFolder("/");
            Assert.Equal(0, Upload(RandomBytes(10), strFolder, "same.bin").ErrCode);
            // The folder ID is used here without a leading slash. A second upload of the same name
            // must end with ErrCode 2.
            Assert.Equal(2, Upload(RandomBytes(10), strFolder, "same.bin").ErrCode);
        }

        [Fact]
        public void Download_WritesTheRemoteBytes()
        {
            byte[] bytes = RandomBytes(2500000);
            string strId = Upload(bytes, "/" + NewFolder("/"), "d.bin").FileID;
            string strLocal = Path.GetTempFileName();
            // An older, longer local copy is replaced whole.
            File.WriteAllBytes(strLocal, RandomBytes(3000000));
            // The DownLoadID and CallBackHandle values differ from each other and from the second
            // download's.
            Assert.Equal(0, A.Ask("DOWNLOAD_START", "RemoteFile", strId, "LocalFile", strLocal, "DownLoadID", 11, "CallBackHandle", 12).ErrCode);
            int iProgress;
            dynamic done = A.Finish("DOWNLOADING", out iProgress);
            Assert.Equal(0, done.ErrCode);
            Assert.True(iProgress > 0);
            Assert.Equal(bytes, File.ReadAllBytes(strLocal));
            // A local file that cannot be opened ends the transfer with ErrCode 2.
            string strNoFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "d.bin");
            // DOWNLOAD_START still answers 0. The failure shows only in the final DOWNLOADING
            // message.
            Assert.Equal(0, A.Ask("DOWNLOAD_START", "RemoteFile", strId, "LocalFile", strNoFolder, "DownLoadID", 13, "CallBackHandle", 14).ErrCode);
            Assert.Equal(2, A.Finish("DOWNLOADING", out iProgress).ErrCode);
        }

        [Fact]
        public void DownloadCancel_EndsTheTransferWithErrCode2()
        {
            // 16000000 bytes keeps the download running long enough for the cancel to reach it.
            string strId = Upload(RandomBytes(16000000), "/" + NewFolder("/"), "big.bin").FileID;
            // Send, not Ask, so the cancel follows the start without waiting for
            // DOWNLOAD_START_RESP.
            A.Send("DOWNLOAD_START", "RemoteFile", strId, "LocalFile", Path.GetTempFileName(), "DownLoadID", 21, "CallBackHandle", 22);
            A.Send("DOWNLOAD_CANCEL", "DownLoadID", 21);
            Assert.Equal(0, A.Next("DOWNLOAD_CANCEL_RESP").ErrCode);
            int iProgress;
            Assert.Equal(2, A.Finish("DOWNLOADING", out iProgress).ErrCode);
        }

        [Fact]
        public void Rename_ChangesTheName()
        {
            string strId = NewFolder("/");
            // The new name contains a space and the ID, so it is unique.
            dynamic resp = A.Ask("RENAME", "FileID", strId, "NewName", "renamed " + strId);
            Assert.Equal(0, resp.ErrCode);
            Assert.Equal("renamed " + strId, resp.FileInfo["FileName"]);
        }

        [Fact]
        public void MoveFile_PutsTheItemInItsNewFolderUnderItsNewName()
        {
            string strItem = NewFolder("/"), strDst = NewFolder("/");
            dynamic resp = A.Ask("MOVEFILE", "SrcFile", strItem, "DstFile", "/" + strDst, "NewName", "moved");
            Assert.Equal(0, resp.ErrCode);
            // The moved item keeps its ID, and the destination lists it only under its new name.
            Assert.Equal(strItem, resp.ID);
            Assert.Equal(new List<string> { "moved" }, Names(strDst));
        }

        [Fact]
        public void Delete_RemovesTheItem()
        {
            string strId = NewFolder("/");
            Assert.Equal(0, A.Ask("DELETE_FILE", "File", strId).ErrCode);
            // After deletion, FILE_INFO on the ID must fail.
            Assert.NotEqual(0, A.Ask("FILE_INFO", "FilePath", strId).ErrCode);
        }

        [Fact]
        public void ModifiedTime_IsReadBack()
        {
            string strId = NewFolder("/");
            // 1500000000 is passed as NewModifiedTime and must come back unchanged as ModifyTime.
            Assert.Equal(0, A.Ask("MODIFIED_TIME", "FileID", strId, "NewModifiedTime", 1500000000).ErrCode);
            Assert.Equal(1500000000L, A.Ask("FILE_INFO", "FilePath", strId).FileInfo["ModifyTime"]);
        }

        [Fact]
        public void Space_FallsByTheBytesUploaded()
        {
            dynamic before = A.Ask("SPACE");
            Upload(RandomBytes(4321), "/" + NewFolder("/"), "s.bin");
            dynamic after = A.Ask("SPACE");
            Assert.Equal(0, after.ErrCode);
            // 5368709120 is 5 × 1073741824 bytes.
            Assert.Equal(5368709120L, after.TotalSize);
            // For example, a UsedSize of 10000 before the upload must read 5679 after it. No other
            // transfer runs between the two SPACE requests because tests do not run in parallel.
            Assert.Equal(4321L, before.UsedSize - after.UsedSize);
        }

        [Fact]
        public void ScriptedPass_RunsToItsEnd_ClearingAnEarlierPassesLeftover()
        {
            // The pass clears leftovers before its upload only from its first page of 10, so the
            // other tests' folders go first.
            foreach (dynamic f in Items("/"))
                A.Ask("DELETE_FILE", "File", (string)f.ID);
            // Leaves a Test2.jpg in the root for the pass to clear.
            Upload(RandomBytes(10), "/", "Test2.jpg");
            string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            byte[] bytes = RandomBytes(5000);
            // On Linux, the backslash is an ordinary file name character, so this creates one file
            // literally named d:\test.jpg in strDir.
            File.WriteAllBytes(Path.Combine(strDir, "d:\\test.jpg"), bytes);
            string strPipe = "pass_" + Guid.NewGuid().ToString("N");
            ManualResetEvent ended = new ManualResetEvent(false);
            ProcessStartInfo info = new ProcessStartInfo { WorkingDirectory = strDir, RedirectStandardOutput = true };
            // Sends the pass's trace output to standard output, where a line starting "SPACE_RESP
            // total=" is taken as the pass's end.
            info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            Process pass = Agent.Run("0 " + strPipe + " 0 user key", info), helper = null;
            try
            {
                pass.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("SPACE_RESP total=")) ended.Set(); };
                pass.BeginOutputReadLine();
                // Waits up to 20 seconds (100 × 200 ms) for the socket file that appears once the
                // pass serves its pipe.
                for (int i = 0; i < 100 && !File.Exists("/tmp/CoreFxPipe_" + strPipe); i++)
                    Thread.Sleep(200);
                // The helper is given the pass's process id and pipe, so it reports to the pass as
                // its agent.
                helper = Agent.Run(pass.Id + " " + strPipe, new ProcessStartInfo { WorkingDirectory = strDir });
                Assert.True(ended.WaitOne(120000));
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(strDir, "d:\\test_dn.jpg")));
                // Deletion is polled for up to 10 seconds (50 × 200 ms) before the final check.
                for (int i = 0; i < 50 && Names("/").Intersect(new[] { "Test2.jpg", "newDir", "newName.jpg" }).Any(); i++)
                    Thread.Sleep(200);
                Assert.Empty(Names("/").Intersect(new[] { "Test2.jpg", "newDir", "newName.jpg" }));
            }
            finally
            {
                // Both processes are killed even when an assertion fails, so they do not outlive
                // the test.
                pass.Kill();
                if (helper != null && !helper.HasExited)
                    helper.Kill();
            }
        }
    }

    /// <summary>Jobs and error paths that need a helper of their own.</summary>
    public class OwnHelperTests
    {
        [Fact]
        public void BeforeSignIn_DriveRequestsFail_AndARefusedRefreshTokenAnswers80()
        {
            using (Agent a = new Agent())
            {
                // Before any AUTH, IS_CONNECTED answers 1 and TOKEN answers an empty string.
                Assert.Equal(1, a.Ask("IS_CONNECTED").ErrCode);
                Assert.NotEqual(0, a.Ask("FILE_INFO", "FilePath", "/").ErrCode);
                Assert.Equal(-1, a.Ask("FIND_FIRST", "Path", "/", "fileNum", 10).ErrCode);
                Assert.Equal("", a.Ask("TOKEN").Token);
                // A refresh token that the drive refuses must answer ErrCode 80 and leave the
                // helper still not connected.
                Assert.Equal(80, a.Ask("AUTH", "Token", "refused").ErrCode);
                Assert.Equal(1, a.Ask("IS_CONNECTED").ErrCode);
            }
        }

        [Fact]
        public void Stop_EndsTheHelper()
        {
            using (Agent a = new Agent())
            {
                // STOP gets no _RESP, so Send is used instead of Ask.
                a.Send("STOP");
                Assert.True(a.Helper.WaitForExit(30000));
            }
        }

        [Fact]
        public void Helper_EndsWhenTheAgentProcessEnds()
        {
            // An 8-second sleep stands in as the agent, so the helper must exit within 40 seconds
            // once that process ends.
            Process agent = Process.Start(new ProcessStartInfo("sleep", "8") { UseShellExecute = false });
            using (Agent a = new Agent(agent.Id))
                Assert.True(a.Helper.WaitForExit(40000));
        }
    }
}

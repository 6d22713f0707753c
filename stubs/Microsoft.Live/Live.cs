// Stand-in for the Microsoft.Live library (no registry serves it): the members that the program
// calls, signing in and calling the drive over HTTP at the address in the environment variable
// LIVE_ENDPOINT (default http://localhost:8700), which stubs/live_server.py serves.
namespace Microsoft.Live
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Live.Serialization;

    public enum OverwriteOption
    {
        DoNotOverwrite,
        Overwrite
    }

    public class LiveConnectSession
    {
        public string AccessToken { get; internal set; }
    }

    public class LiveLoginResult
    {
        /// <summary>Null when the refresh token was refused.</summary>
        public LiveConnectSession Session { get; internal set; }
    }

    public class RefreshTokenInfo
    {
        public RefreshTokenInfo(string refreshToken)
        {
            this.RefreshToken = refreshToken;
        }

        public string RefreshToken { get; private set; }
    }

    public interface IRefreshTokenHandler
    {
        Task SaveRefreshTokenAsync(RefreshTokenInfo tokenInfo);
        Task<RefreshTokenInfo> RetrieveRefreshTokenAsync();
    }

    public class LiveConnectException : Exception
    {
        public LiveConnectException(string message) : base(message)
        {
        }
    }

    public class LiveAuthException : LiveConnectException
    {
        public LiveAuthException(string message) : base(message)
        {
        }
    }

    public class LiveOperationResult
    {
        public LiveOperationResult(IDictionary<string, object> result, string rawResult)
        {
            this.Result = result;
            this.RawResult = rawResult;
        }

        public IDictionary<string, object> Result { get; private set; }
        public string RawResult { get; private set; }
    }

    public class LiveOperationProgress
    {
        public LiveOperationProgress(long bytesTransferred, long totalBytes)
        {
            this.BytesTransferred = bytesTransferred;
            this.TotalBytes = totalBytes;
        }

        public long BytesTransferred { get; private set; }
        public long TotalBytes { get; private set; }

        public double ProgressPercentage
        {
            get { return this.TotalBytes > 0 ? 100.0 * this.BytesTransferred / this.TotalBytes : 0; }
        }
    }

    public class LiveAuthClient
    {
        internal static readonly string Endpoint = Environment.GetEnvironmentVariable("LIVE_ENDPOINT") ?? "http://localhost:8700";
        private readonly string clientId;
        private readonly IRefreshTokenHandler refreshTokenHandler;

        public LiveAuthClient(string clientId, IRefreshTokenHandler refreshTokenHandler)
        {
            this.clientId = clientId;
            this.refreshTokenHandler = refreshTokenHandler;
        }

        private string Client
        {
            get { return "client_id=" + Uri.EscapeDataString(this.clientId) + "&redirect_uri=" + Uri.EscapeDataString(Endpoint + "/oauth20_desktop.srf"); }
        }

        public string GetLoginUrl(IEnumerable<string> scopes)
        {
            return Endpoint + "/oauth20_authorize.srf?" + this.Client + "&scope=" + Uri.EscapeDataString(string.Join(" ", scopes)) + "&response_type=code";
        }

        public Task<LiveConnectSession> ExchangeAuthCodeAsync(string authorizationCode)
        {
            return Task.Run(() => this.RequestToken("grant_type=authorization_code&code=" + Uri.EscapeDataString(authorizationCode)));
        }

        /// <summary>Signs in with the refresh token that the handler hands.</summary>
        public Task<LiveLoginResult> IntializeAsync()
        {
            return Task.Run(() =>
            {
                LiveLoginResult result = new LiveLoginResult();
                RefreshTokenInfo info = this.refreshTokenHandler.RetrieveRefreshTokenAsync().Result;
                try
                {
                    if (info != null && !string.IsNullOrEmpty(info.RefreshToken))
                        result.Session = this.RequestToken("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(info.RefreshToken));
                }
                catch (LiveAuthException)
                {
                }
                return result;
            });
        }

        private LiveConnectSession RequestToken(string grant)
        {
            HttpWebRequest request = LiveConnectClient.CreateRequest("POST", Endpoint + "/oauth20_token.srf", null);
            string text;
            try
            {
                text = LiveConnectClient.Send(request, "application/x-www-form-urlencoded", grant + "&" + this.Client);
            }
            catch (LiveConnectException e)
            {
                throw new LiveAuthException(e.Message);
            }
            IDictionary<string, object> answer = (IDictionary<string, object>)new JsonReader(text).ReadValue();
            this.refreshTokenHandler.SaveRefreshTokenAsync(new RefreshTokenInfo((string)answer["refresh_token"])).Wait();
            return new LiveConnectSession { AccessToken = (string)answer["access_token"] };
        }
    }

    /// <summary>
    /// Drive calls. Each runs on the thread pool, so none needs the caller's synchronisation
    /// context; an error answer throws LiveConnectException.
    /// </summary>
    public class LiveConnectClient
    {
        private readonly LiveConnectSession session;

        public LiveConnectClient(LiveConnectSession session)
        {
            this.session = session;
        }

        public Task<LiveOperationResult> GetAsync(string path)
        {
            return this.CallAsync("GET", path, null);
        }

        public Task<LiveOperationResult> PutAsync(string path, IDictionary<string, object> body)
        {
            return this.CallAsync("PUT", path, body);
        }

        public Task<LiveOperationResult> PostAsync(string path, IDictionary<string, object> body)
        {
            return this.CallAsync("POST", path, body);
        }

        public Task<LiveOperationResult> MoveAsync(string path, string destination)
        {
            return this.CallAsync("MOVE", path, new Dictionary<string, object> { { "destination", destination } });
        }

        public Task<LiveOperationResult> DeleteAsync(string path)
        {
            return this.CallAsync("DELETE", path, null);
        }

        /// <summary>
        /// Sends the stream to the upload_location of the item at path (a folder takes it as a new
        /// file named fileName, a file has its content replaced), in chunks, reporting progress
        /// after each and stopping when cancelled.
        /// </summary>
        public Task<LiveOperationResult> UploadAsync(string path, string fileName, Stream inputStream, OverwriteOption option, CancellationToken cancellationToken, IProgress<LiveOperationProgress> progress)
        {
            return Task.Run(() =>
            {
                string location = (string)this.Call("GET", path, null).Result["upload_location"];
                string url = location + Uri.EscapeDataString(fileName) + "?overwrite=" + (option == OverwriteOption.Overwrite ? "true" : "false");
                HttpWebRequest request = CreateRequest("PUT", url, this.session.AccessToken);
                long total = inputStream.Length, sent = 0;
                request.ContentLength = total;
                request.AllowWriteStreamBuffering = false;
                byte[] buffer = new byte[1024 * 1024];
                using (Stream upload = request.GetRequestStream())
                {
                    int read;
                    while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            request.Abort();
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        upload.Write(buffer, 0, read);
                        sent += read;
                        if (progress != null)
                            progress.Report(new LiveOperationProgress(sent, total));
                    }
                }
                return Answer(Send(request, null, null));
            });
        }

        private Task<LiveOperationResult> CallAsync(string method, string path, IDictionary<string, object> body)
        {
            return Task.Run(() => this.Call(method, path, body));
        }

        private LiveOperationResult Call(string method, string path, IDictionary<string, object> body)
        {
            HttpWebRequest request = CreateRequest(method, LiveAuthClient.Endpoint + "/v5.0/" + path.TrimStart('/'), this.session.AccessToken);
            return Answer(Send(request, "application/json", body == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body)));
        }

        private static LiveOperationResult Answer(string text)
        {
            return new LiveOperationResult((IDictionary<string, object>)new JsonReader(text).ReadValue(), text);
        }

        internal static HttpWebRequest CreateRequest(string method, string url, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (accessToken != null)
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            return request;
        }

        /// <summary>Writes body, if any, and returns the answer's text; an error answer throws.</summary>
        internal static string Send(HttpWebRequest request, string contentType, string body)
        {
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType;
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw;
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                    throw new LiveConnectException(reader.ReadToEnd());
            }
        }
    }
}

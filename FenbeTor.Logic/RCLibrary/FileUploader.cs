/*
 * Uploads one file as a multipart POST and blocks the caller until the server answers. UploadFile
 * copies its arguments into fields, runs doUploading on a new thread and joins it. doUploading
 * calls SendFileToServer, which returns once the send has started, then spins until the
 * continuation sets finished. The continuation stores the response body in result only when the
 * body contains the marker status":"ok, so UploadFile returns an empty string for every other
 * outcome. Progress and errors go out through the static SendUploadPercent and SendUploadError
 * delegates, which all instances share.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Handlers;

namespace FenbeTor.Logic.RCLibrary
{
    public class FileUploader
    {
        /// <summary>
        /// Static, so every uploader reports to the same subscriber; it receives whole percentages
        /// as strings, clamped to at most 100.
        /// </summary>
        public static PercentDelegate SendUploadPercent;
        /// <summary>
        /// Receives the text from Utility.ExceptionToStr when the send fails or its response can't
        /// be read.
        /// </summary>
        public static PercentDelegate SendUploadError;
        public delegate void PercentDelegate(string p);

        private long fileSize;
        /// <summary>
        /// Written by the HTTP continuation thread and polled by the spin loop in doUploading;
        /// volatile makes that loop read a fresh value each pass instead of a cached one.
        /// </summary>
        private volatile bool finished;
        /// <summary>
        /// Once UploadFile sets this to true it stays true for later uploads on the same instance,
        /// as nothing resets it.
        /// </summary>
        private bool useAccessToken;
        //====================
        private Stream GenerateStreamFromString(string s)
        {
            // Encodes the text with the StreamWriter default UTF-8 and rewinds to position 0 so
            // StreamContent reads it from the start; the writer isn't disposed because that would
            // close the returned stream.
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        //====================
        public string UploadFile(string fileFullPath,string operation,string proxyAddrAndPort,string proxyUserName,string proxyPwd,string _apiUrl = null, bool useToken = false)
        {
            // An override address stays in apiUrl for later calls on this instance; null keeps the
            // current address.
            if (_apiUrl != null)
                apiUrl = _apiUrl;
            if (useToken)
                useAccessToken = true;
            this.fileFullPath = fileFullPath;
            this.operation = operation;
            this.proxyAddrAndPort = proxyAddrAndPort;
            this.proxyUserName = proxyUserName;
            this.proxyPwd = proxyPwd;
            // Cleared so a failed upload after a good one can't return the earlier response.
            result = "";
            // Join blocks until doUploading leaves its wait loop, so result is read only after the
            // continuation has had its chance to fill it.
            Thread webClientThread = new Thread(new ThreadStart(doUploading));
            webClientThread.Start();
            webClientThread.Join();
            return result;
        }
        //====================
        string result = "";
        string fileFullPath = "";
        string operation = "";
        string proxyAddrAndPort = "";
        string proxyUserName = "";
        string proxyPwd = "";
        /// <summary>
        /// Default endpoint, used unless UploadFile is given another address.
        /// </summary>
        private string apiUrl = "https://api.dalrenor.com/api/v12/uploadFile";
        //=================
        private void doUploading()
        {
            try
            {
                this.SendFileToServer(fileFullPath, operation, proxyAddrAndPort, proxyUserName, proxyPwd);
                // SendFileToServer returns before the response arrives; this loop holds the worker
                // thread until the continuation marks the upload done, whether it succeeded or
                // not.
                do { } while (!finished);
            }
            catch (Exception e) {
            }
        }
        //=============================================
        private void HttpSendProgress(
            object sender, HttpProgressEventArgs e)
        {
            Console.WriteLine(
               (((float)e.BytesTransferred / (float)fileSize) * 100) + "%");
            int p = (int)(((float)e.BytesTransferred / (float)fileSize) * 100);
            // The sent byte count includes the multipart headers and the small form fields while
            // fileSize is only the file, so the ratio can pass 100 near the end. Example: fileSize
            // 2000 with 500 bytes sent gives 25; 2100 bytes sent gives 105, reported as 100.
            if (p > 100)
                p = 100;
            if (SendUploadPercent != null)
                SendUploadPercent(p.ToString());
        }
        //=============================================
        private void SendFileToServer(string fileFullPath, string operation, string proxyAddrAndPort, string proxyUserName, string proxyPwd)
        {
            finished = false;
            result = "";
            FileInfo fi = new FileInfo(fileFullPath);
            // fileSize is the divisor in HttpSendProgress, so it must be set before the send
            // starts.
            this.fileSize = fi.Length;
            var handler = new ProgressMessageHandler();
            // This handler sits in front of the proxy handler in the client pipeline built below,
            // so it sees the request bytes going out and raises HttpSendProgress.
            handler.HttpSendProgress += HttpSendProgress;

            // The system default proxy is used unless an address is given; credentials go on
            // whichever proxy is chosen, whenever a user name is given.
            WebProxy proxy = WebProxy.GetDefaultProxy();
            if (!String.IsNullOrEmpty(proxyAddrAndPort))
                proxy = new WebProxy(proxyAddrAndPort);
            if (!String.IsNullOrEmpty(proxyUserName))
                proxy.Credentials = new NetworkCredential(proxyUserName, proxyPwd);
            HttpClientHandler webRequestHandler = new HttpClientHandler();
            webRequestHandler.Proxy = proxy;
            webRequestHandler.UseProxy = true;

            Uri httpUri = new Uri(apiUrl);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, httpUri);
            // With ExpectContinue off, the body is sent at once instead of waiting for a
            // 100-continue reply.
            request.Headers.ExpectContinue = false;
            if (this.useAccessToken)
            {
                // The token is read from the cache at send time, so the value current at that
                // moment is sent.
                request.Headers.Add("Authorization", "Bearer " + CacheHolder.Instance.GetValue("AccessToken"));
            }
            // The file part goes under the form name file with a fixed file name, so the server
            // never receives the local file name.
            MultipartFormDataContent multiPartContent = new MultipartFormDataContent("----DalreNorBoundary");
            // The opened file is owned by fileContent and is closed when the request is disposed
            // in the continuation.
            StreamContent fileContent = new StreamContent(File.Open(fileFullPath, FileMode.Open));
            fileContent.Headers.Add("Content-Type", "application/octet-stream");
            multiPartContent.Add(fileContent, "file", "BookFileName");

            // The API key, login, password and operation travel as separate form fields, with
            // login and password read from the cache at send time.
            multiPartContent.Add(new StreamContent(GenerateStreamFromString(StateWatcher.API_KEY)), "apiKey");
            multiPartContent.Add(new StreamContent(GenerateStreamFromString(CacheHolder.Instance.GetValue("DalreNorLogin"))), "email");
            multiPartContent.Add(new StreamContent(GenerateStreamFromString(CacheHolder.Instance.GetValue("DalreNorPassword"))), "password");
            multiPartContent.Add(new StreamContent(GenerateStreamFromString(operation)), "operation");

            request.Content = multiPartContent;

       

            // HttpClientFactory.Create chains the progress handler in front of the
            // proxy-configured HttpClientHandler.
            HttpClient client = HttpClientFactory.Create(webRequestHandler, handler);
            // A send that passes five minutes is cancelled; the faulted task then reaches the
            // inner catch through task.Result.
            client.Timeout = new TimeSpan(0, 5, 0);
            try
            {
                // This try sees only exceptions thrown while the send is being started; failures
                // of the send itself show up inside the continuation.
                client.SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None)
                .ContinueWith(
                    (task) =>
                    {
                        request.Dispose(); // sent and answered (read in whole): the file closes with the request, the handlers with the client
                        client.Dispose();
                        try
                        {
                            // task.Result rethrows a failed or cancelled send as an
                            // AggregateException, which the catch below reports through
                            // SendUploadError.
                            if (task.Result.IsSuccessStatusCode)
                            {
                                var response = task.Result;
                                var statusCode = response.StatusCode;
                                var content = response.Content;
                                if (content != null)
                                {
                                    string responseStr = content.ReadAsStringAsync().Result;
                                    // Success needs both a 2xx status and this marker in the body;
                                    // a 2xx reply without it is logged with its status and leaves
                                    // result empty.
                                    if (responseStr != null && responseStr.Contains("status\":\"ok"))
                                    {
                                        result = responseStr;
                                        Console.WriteLine("Upload finished");
                                        finished = true;
                                    }
                                    else
                                    {
                                        LogWriter.Instance.WriteToLog("Upload file error.\nContents: " + responseStr + "\nHttpResponseMessage: " + response + "\nHttpStatusCode: " + statusCode.ToString());
                                        finished = true;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Upload error");
                                    LogWriter.Instance.WriteToLog("Upload file error.\nHttpContent=null\nHttpResponseMessage: " + response + "\nHttpStatusCode: " + statusCode.ToString());
                                    finished = true;
                                }
                            }
                            else
                            {
                                Console.WriteLine("Upload error");
                                LogWriter.Instance.WriteToLog("Upload file error.\nHttpResponseMessage: " + task.Result.Content + "\nHttpStatusCode: " + task.Result.StatusCode.ToString() + "\nReason: " + task.Result.ReasonPhrase);
                                finished = true;
                            }

                        }
                        catch (Exception e)
                        {
                            if (SendUploadError != null)
                                SendUploadError(Utility.ExceptionToStr(e));
                            // finished is set on each path through the continuation so the spin
                            // loop in doUploading can end.
                            finished = true;
                        }
                    }
                );
            }
            catch (Exception e)
            {
                if (SendUploadError != null)
                    SendUploadError(Utility.ExceptionToStr(e));
            }
        }
        //============================================
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Ionic.Zip;
using Newtonsoft.Json.Linq;


namespace FenbeTor.Logic.RCLibrary
{
    public class FileDownloader3
    {
        public static ManualResetEvent allDone  = new ManualResetEvent( false );

        private const int BUFFER_SIZE = 1048576;  // 1MB 

        public static ProgressDelegate SendProgress;

        public delegate void InfoDelegate( DownloadResult downloadResult );

        public static InfoDelegate SendDownloadFinished;

        public delegate void ProgressDelegate( int progressPercentage, object sender );
        
        HttpWebRequest myHttpWebRequest;
        long totalBytesRead;
        long finalFileSize;
        string destFilePath;
        public string currentUrl;
        object sender;
        bool disableMessaging;
        int DefaultTimeout = 60000;
        /// <summary>
        /// Aborting a pending request makes EndGetResponse throw a WebException in RespCallback.
        /// That reports the error and releases allDone, so StartDownload stops waiting.
        /// </summary>
        private void TimeoutCallback( object state, bool timedOut )
        {
            if (timedOut)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }


        /// <summary>
        /// Blocks the caller until the transfer ends, fails or times out. Any existing destination
        /// is deleted first because SaveToFile appends. A finalFileSize below 1 triggers a size
        /// lookup. timeOut replaces the 60-second default only when it is above 1 ms.
        /// </summary>
        public void StartDownload( object sender, string url, string destFilePath, long finalFileSize = 0, int timeOut = 0 )
        {
            try
            {
                if (File.Exists( destFilePath ))
                    Utility.DeleteLockedFile( destFilePath );

                if (finalFileSize < 1)
                    finalFileSize = GetFinalFileSize( url );

                if (timeOut > 1 )
                    DefaultTimeout = timeOut;

                this.finalFileSize = finalFileSize;
                this.destFilePath = destFilePath;
                this.sender = sender;
                currentUrl = url;
                if (DownloadManager.SendMessage != null)
                    DownloadManager.SendMessage.Invoke( "DisplayDownloadingUrl", url );

                myHttpWebRequest = (HttpWebRequest)WebRequest.Create( url );

                if (myHttpWebRequest.Proxy != null && !string.IsNullOrEmpty( CacheHolder.Instance.GetValue( "ProxyUsername" ) ))
                {
                    myHttpWebRequest.Proxy.Credentials = new NetworkCredential( CacheHolder.Instance.GetValue( "ProxyUsername" ), CacheHolder.Instance.GetValue( "ProxyPassword" ) );
                }
                URLRequest.AddTokenToHeaders( myHttpWebRequest, false );

                RequestState obRequestState = new RequestState();
                // Reset before the request starts, so a signal left over from an earlier download
                // is not taken as the end of this one.
                allDone.Reset();
                obRequestState.request = myHttpWebRequest;

                // The timeout covers only the wait for the response. Once reading has started, no
                // timeout applies.
                var result = ThreadPool.RegisterWaitForSingleObject( myHttpWebRequest.BeginGetResponse( new AsyncCallback( RespCallback ), obRequestState ).AsyncWaitHandle, TimeoutCallback, myHttpWebRequest,
                                 DefaultTimeout, true );
                allDone.WaitOne();
                if (obRequestState.response != null)
                {
                    obRequestState.response.Close();
                }

            } 
            catch (WebException we)
            {
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, we.Message, null ) );
            }
            catch (Exception ex)
            {
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, ex.Message, null ) );
            }

        }


        public void Stop()
        {
            if (myHttpWebRequest != null)
                myHttpWebRequest.Abort();
        }


        /// <summary>
        /// Only the first result per instance is delivered. Later ones are dropped, e.g. the
        /// end-of-stream Ok that follows a write error.
        /// </summary>
        private void OnDownloadFinished( DownloadResult dr )
        {
            if (disableMessaging)
                return;
            disableMessaging = true;
            if (SendDownloadFinished != null)
                SendDownloadFinished( dr );
        }

        /// <summary>
        /// For example, 524,288 of 1,048,576 bytes reports 50. Nothing is reported while the size
        /// is unknown.
        /// </summary>
        private void OnDownloadProgress( Int64 bytesDownloaded )
        {
            if (finalFileSize > 0 && SendProgress != null)
                SendProgress( (int)(100 * bytesDownloaded / finalFileSize), sender );
        }


        /// <summary>
        /// Returns 0 when the size can't be learned. Uses a HEAD request with a 5-second timeout,
        /// then falls back to parsing the header itself.
        /// </summary>
        long GetFinalFileSize( string url )
        {
            try
            {
                var request = WebRequest.Create( url );
                request.Method = "HEAD";
                request.Timeout = 5000;
                URLRequest.AddTokenToHeaders( (HttpWebRequest)request, false );
                using (var response = request.GetResponse())
                {
                    if (response.ContentLength > 0)
                        return response.ContentLength;
                    else
                    {
                        if (long.TryParse( response.Headers.Get( "Content-Length" ), out var value ))
                            return value;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return 0;
        }



        private void RespCallback( IAsyncResult asynchronousResult )
        {
            try
            {
                RequestState myRequestState = (RequestState)asynchronousResult.AsyncState;
                HttpWebRequest myHttpWebRequest1 = myRequestState.request;
                URLRequest.AddTokenToHeaders( myHttpWebRequest1, false );

                // End the Asynchronous response and get the actual resonse object
                myRequestState.response = (HttpWebResponse)myHttpWebRequest1.EndGetResponse( asynchronousResult );

                // Falls back to the response's length when no size was known beforehand.
                if (finalFileSize == 0 && myRequestState.response.ContentLength > 0)
                    finalFileSize = myRequestState.response.ContentLength;

                Stream responseStream = myRequestState.response.GetResponseStream();
                myRequestState.streamResponse = responseStream;
                // Reads in 1 MB chunks. Each chunk's callback starts the next read, so chunks are
                // written in arrival order.
                responseStream.BeginRead( myRequestState.BufferRead, 0, BUFFER_SIZE, ReadCallBack, myRequestState );
                
            }
            catch (WebException we)
            {
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, we.Message, null ) );
                allDone.Set();
            }

        }

        private void ReadCallBack( IAsyncResult asyncResult )
        {
            try
            {
                RequestState myRequestState = (RequestState)asyncResult.AsyncState;
                Stream responseStream = myRequestState.streamResponse;
                int read = responseStream.EndRead( asyncResult );

                if (read > 0)
                {
                    SaveToFile( myRequestState.BufferRead, read, destFilePath );
                    totalBytesRead += (long)read;
                    OnDownloadProgress( totalBytesRead );
                    // Continue reading data until
                    // responseStream.EndRead returns 0.

                    responseStream.BeginRead( myRequestState.BufferRead, 0, BUFFER_SIZE, ReadCallBack, myRequestState );
                    // Returning here skips allDone.Set, so the caller keeps waiting while the next
                    // chunk is read.
                    return;
                }
                else
                {
                    responseStream.Close();
                    OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Ok, null, null ) );
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog( "Exception in FileDownloader3.ReadCallBack: " + ex.Message );
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, ex.Message, null ) );
            }

            allDone.Set();
        }

        /// <summary>
        /// Opens and closes the file for each chunk in append mode. Only argument and IO errors are
        /// caught here; they report a failure, and ReadCallBack still goes on reading.
        /// </summary>
        private void SaveToFile( byte[] buffer, int count, string fileName )
        {
            try
            {
                using (FileStream stream = File.Open( fileName, FileMode.Append, FileAccess.Write ))
                {
                    stream.Write( buffer, 0, count );
                }
            }
            catch (ArgumentException ae)
            {
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, ae.Message, null ) );
                return;
            }
            catch (IOException ioe)
            {
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, ioe.Message, null ) );
                return;
            }
        }
    }


}

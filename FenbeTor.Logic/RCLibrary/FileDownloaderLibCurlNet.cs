using System;
using System.IO;
using System.Net;
using Ionic.Zip;
using SeasideResearch.LibCurlNet;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Same callbacks as FileDownloader3, but the transfer runs through libcurl, and StartDownload
    /// blocks in Perform until it ends.
    /// </summary>
    public class FileDownloaderLibCurlNet
    {
        public delegate void InfoDelegate( DownloadResult downloadResult );

        public static ProgressDelegate SendProgress;

        public static InfoDelegate SendDownloadFinished;

        public delegate void ProgressDelegate( int progressPercentage, object sender );

        long totalBytesRead;
        long finalFileSize;

        public string currentUrl;
        object sender;
        bool disableMessaging;

        System.IO.FileStream fileStream;

        Easy easy;

        bool isStopped;
        bool isDownloadFinished;


        public void StartDownload( object sender, string url, string destFilePath, long finalFileSize = 0, int timeOut = 0 )
        {
            try
            {
                if (File.Exists( destFilePath ))
                    Utility.DeleteLockedFile( destFilePath );

                if (finalFileSize < 1)
                    finalFileSize = GetFinalFileSize( url );

                this.finalFileSize = finalFileSize;
                this.sender = sender;
                currentUrl = url;
                if (DownloadManager.SendMessage != null)
                    DownloadManager.SendMessage.Invoke( "DisplayDownloadingUrl", url );

                StartCurl( url, destFilePath );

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

        /// <summary>
        /// The peer certificate and host name are both checked. GlobalInit is reference counted, so
        /// each path here must reach Cleanup.
        /// </summary>
        void StartCurl( string url, string destFilePath )
        {
	        try
	        {
		        Curl.GlobalInit( (int)CURLinitFlag.CURL_GLOBAL_ALL );
		        easy = new Easy();
		        Easy.WriteFunction wf = new Easy.WriteFunction( OnWriteData );
                Easy.ProgressFunction progressFunction = new Easy.ProgressFunction( OnProgress );
		        easy.SetOpt( CURLoption.CURLOPT_URL, url );
		        easy.SetOpt( CURLoption.CURLOPT_WRITEFUNCTION, wf );
		        easy.SetOpt( CURLoption.CURLOPT_SSL_VERIFYPEER, 1 );
		        easy.SetOpt( CURLoption.CURLOPT_SSL_VERIFYHOST, 2 );
		        easy.SetOpt( CURLoption.CURLOPT_PROGRESSFUNCTION, progressFunction );
		        easy.SetOpt( CURLoption.CURLOPT_NOPROGRESS, 0 ); // libcurl calls the progress function only when this is 0

                // Append mode is used; StartDownload deleted any earlier file, so writing starts
                // empty.
                fileStream = File.Open( destFilePath, FileMode.Append, FileAccess.Write );

                isStopped = false;
                isDownloadFinished = false;

		        CURLcode code = easy.Perform();

                // Runs before the result is reported, so the file is already closed when listeners
                // receive it.
                Cleanup();

                if(code == CURLcode.CURLE_OK)
                    OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Ok, null, null ) );
                else
                    OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, isStopped ? "Canceled by request" : code.ToString(), null ) );

            }
            catch (Exception ex)
            {
                Cleanup();
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, ex.Message, null ) );
            }

        }

        /// <summary>
        /// A non-zero return aborts the transfer. Stop therefore takes effect at the next progress
        /// call, and the result then reads "Canceled by request".
        /// </summary>
        int OnProgress( object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow )
        {
            if (dlTotal > 0)
            {
                if(dlNow == dlTotal)
                {
                    isDownloadFinished = true;
                }
            }
            if(isStopped)
                return 1; // returning a non-zero value will cause libcurl to abort the transfer and return CURLE_PROGRESS_FAILED

            return 0; // CURLE_OK
        }

        void Cleanup()
        {
            try
            {
                // Clean-up
                if (easy != null)
                    easy.Dispose();

                // Unlike most other Global Init/Cleanup functions in the various
                // open-source libaries Curl.GlobalInit() is reference counted,
                // so every call to Curl.GlobalInit(int) must be ballanced with a call
                // to Curl.GlobalCleanup().
                //
                Curl.GlobalCleanup();

                if (fileStream != null)
                    fileStream.Close();
            }
            catch (Exception ex) {
            }
        }

        /// <summary>
        /// This call carries size * nmemb bytes, e.g. 1 * 16384 adds 16,384. libcurl aborts the
        /// transfer if the returned count differs from that. With finalFileSize 65,536, that chunk
        /// alone reports 25.
        /// </summary>
        int OnWriteData(byte[] buf, int size, int nmemb, object extraData)
        {
	        totalBytesRead += (Int64)size * (Int64)nmemb;
            int prg = finalFileSize > 0 ? (int)(100 * totalBytesRead / finalFileSize) : 0;
            
            if (finalFileSize > 0 && SendProgress != null)
                SendProgress( prg, sender );


            try
            {
                fileStream.Write(buf, 0, size * nmemb);
            }
            catch (ArgumentException ae)
            {
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, ae.Message, null ) );
            }
            catch (IOException ioe)
            {
                OnDownloadFinished( new DownloadResult( sender, DownloadResult.Status.Error, ioe.Message, null ) );
            }

            // tell libcurl how much bytes we processed, should be equal to 
            // the one passed to us
            return size * nmemb;
        }


        /// <summary>
        /// Only sets a flag; OnProgress performs the abort.
        /// </summary>
        public void Stop()
        {
            isStopped = true;
        }


        private void OnDownloadFinished( DownloadResult dr )
        {
            if (disableMessaging)
                return;
            disableMessaging = true;
            if (SendDownloadFinished != null)
                SendDownloadFinished( dr );
        }



        /// <summary>
        /// Returns 0 when the size is unknown. Only the ContentLength property is read, with a
        /// 5-second timeout.
        /// </summary>
        long GetFinalFileSize( string url )
        {
            try
            {
                var request = WebRequest.Create( url );
                request.Timeout = 5000;
                using (var response = request.GetResponse())
                {
                    if (response.ContentLength > 0)
                        return response.ContentLength;
                }
            }
            catch (Exception ex)
            {
                
            }

            return 0;
        }
        
    }


}

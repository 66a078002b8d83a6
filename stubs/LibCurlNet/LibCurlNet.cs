// Stand-in for SeasideResearch.LibCurlNet (the libcurl.NET wrapper), which the package registry does not serve.
// It holds only what FileDownloaderLibCurlNet calls and does the transfer through System.Net instead of the native libcurl:
// Easy.Perform downloads the URL, hands each block read to the WriteFunction and reports the bytes so far to the ProgressFunction
// (only once CURLOPT_NOPROGRESS is set to 0: like libcurl, progress reporting is off by default).
using System;
using System.IO;
using System.Net;

namespace SeasideResearch.LibCurlNet
{
    public enum CURLcode
    {
        CURLE_OK = 0,
        CURLE_UNSUPPORTED_PROTOCOL = 1,
        CURLE_URL_MALFORMAT = 3,
        CURLE_COULDNT_CONNECT = 7,
        CURLE_HTTP_RETURNED_ERROR = 22,
        CURLE_WRITE_ERROR = 23,
        CURLE_ABORTED_BY_CALLBACK = 42,
        CURLE_RECV_ERROR = 56
    }

    public enum CURLinitFlag
    {
        CURL_GLOBAL_ALL = 3
    }

    public enum CURLoption
    {
        CURLOPT_NOPROGRESS = 43,
        CURLOPT_SSL_VERIFYPEER = 64,
        CURLOPT_SSL_VERIFYHOST = 81,
        CURLOPT_URL = 10002,
        CURLOPT_WRITEFUNCTION = 20011,
        CURLOPT_PROGRESSFUNCTION = 20056
    }

    public sealed class Curl
    {
        // System.Net needs no global set-up or clean-up.
        public static CURLcode GlobalInit(int flags)
        {
            return CURLcode.CURLE_OK;
        }

        public static void GlobalCleanup()
        {
        }
    }

    public class Easy : IDisposable
    {
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);

        public delegate int ProgressFunction(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow);

        string url;
        WriteFunction writeFunction;
        ProgressFunction progressFunction;
        bool noProgress = true;

        public CURLcode SetOpt(CURLoption option, object parameter)
        {
            switch (option)
            {
                case CURLoption.CURLOPT_URL:
                    url = (string)parameter;
                    break;
                case CURLoption.CURLOPT_WRITEFUNCTION:
                    writeFunction = (WriteFunction)parameter;
                    break;
                case CURLoption.CURLOPT_PROGRESSFUNCTION:
                    progressFunction = (ProgressFunction)parameter;
                    break;
                case CURLoption.CURLOPT_NOPROGRESS:
                    noProgress = Convert.ToInt32(parameter) != 0;
                    break;
                case CURLoption.CURLOPT_SSL_VERIFYPEER:
                case CURLoption.CURLOPT_SSL_VERIFYHOST:
                    // System.Net checks the server's certificate and host name, which is what 1 and 2 ask for.
                    break;
            }
            return CURLcode.CURLE_OK;
        }

        public CURLcode Perform()
        {
            WebRequest request;
            try
            {
                request = WebRequest.Create(url);
            }
            catch (NotSupportedException)
            {
                return CURLcode.CURLE_UNSUPPORTED_PROTOCOL;
            }
            catch (Exception)
            {
                return CURLcode.CURLE_URL_MALFORMAT;
            }

            try
            {
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    // Like libcurl, the total is 0 while the size is unknown.
                    double dlTotal = response.ContentLength > 0 ? response.ContentLength : 0;
                    double dlNow = 0;
                    var buf = new byte[16384];
                    int read;
                    if (progressFunction != null && !noProgress && progressFunction(null, dlTotal, dlNow, 0, 0) != 0)
                        return CURLcode.CURLE_ABORTED_BY_CALLBACK;
                    while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        dlNow += read;
                        if (writeFunction != null && writeFunction(buf, 1, read, null) != read)
                            return CURLcode.CURLE_WRITE_ERROR;
                        if (progressFunction != null && !noProgress && progressFunction(null, dlTotal, dlNow, 0, 0) != 0)
                            return CURLcode.CURLE_ABORTED_BY_CALLBACK;
                    }
                }
                return CURLcode.CURLE_OK;
            }
            catch (WebException we)
            {
                // An HTTP error status ends here as CURLE_HTTP_RETURNED_ERROR, with no body
                // written. libcurl returns that code only when CURLOPT_FAILONERROR is set. Without
                // it, libcurl passes the error page to the write function and returns CURLE_OK.
                return we.Status == WebExceptionStatus.ProtocolError ? CURLcode.CURLE_HTTP_RETURNED_ERROR : CURLcode.CURLE_COULDNT_CONNECT;
            }
            catch (IOException)
            {
                return CURLcode.CURLE_RECV_ERROR;
            }
        }

        public void Dispose()
        {
            writeFunction = null;
            progressFunction = null;
        }
    }
}

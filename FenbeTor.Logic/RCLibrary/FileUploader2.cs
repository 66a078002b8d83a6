using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading;
using System.Web;
using File = System.IO.File;

namespace FenbeTor.Logic.RCLibrary
{
	/// <summary>
	/// Same scheme as FileUploader, except that the URL comes from the server address plus query
	/// parameters, a bearer token is always sent, no form fields are added and ReqParser decides
	/// success.
	/// </summary>
	public class FileUploader2
	{
        string result = "";

        string fileFullPath = "";
        string fileType = "";
        string mimeType = "";
        string proxyAddrAndPort = "";
        string proxyUserName = "";
        string proxyPwd = "";

        public delegate void PercentDelegate( string p );

        /// <summary>
        /// Static, so all instances share one subscriber. The percent arrives as a string from 0 to
        /// 100.
        /// </summary>
        public static PercentDelegate SendUploadPercent;
        public static PercentDelegate SendUploadError;

        long fileSize;
        /// <summary>
        /// volatile so the spinning thread sees the continuation's write.
        /// </summary>
        volatile bool finished;


        Stream GenerateStreamFromString( string s )
        {
	        var stream = new MemoryStream();
	        var writer = new StreamWriter( stream );
	        writer.Write( s );
	        writer.Flush();
	        stream.Position = 0;
	        return stream;
        }


        public string UploadFile( string fileFullPath, string fileType, string mimeType, string proxyAddrAndPort, string proxyUserName, string proxyPwd )
        {
	        this.fileFullPath = fileFullPath;
	        this.fileType = fileType;
	        this.mimeType = mimeType;

	        this.proxyAddrAndPort = proxyAddrAndPort;
	        this.proxyUserName = proxyUserName;
	        this.proxyPwd = proxyPwd;
	        result = "";

	        // Join makes UploadFile block until doUploading returns.
	        Thread t = new Thread( doUploading );
	        t.Start();
	        t.Join();

	        return result;
        }

        void doUploading()
        {
	        try
	        {
		        SendFileToServer( fileFullPath, proxyAddrAndPort, proxyUserName, proxyPwd );
				// Ends only when the continuation sets finished, which every branch does.
				do {}
				while (!finished);
			}
	        catch (Exception ex)
	        {
		        
	        }
        }



		void HttpSendProgress(object sender, HttpProgressEventArgs e)
		{
			Console.WriteLine((((float)e.BytesTransferred/(float)fileSize)*100)+"%");
			// The count includes the multipart boundaries and headers, so the ratio can exceed 100
			// and is clamped.
			int prg = (int) ((((float) e.BytesTransferred/(float) fileSize)*100));
			if(prg > 100) prg = 100;
			if( SendUploadPercent != null)
				SendUploadPercent( prg.ToString() );
		}

		private void SendFileToServer( string fileFullPath, string proxyAddrAndPort, string proxyUserName, string proxyPwd )
		{
			finished = false;
			result = "";

			fileSize = new FileInfo( fileFullPath ).Length;

			ProgressMessageHandler progress = new ProgressMessageHandler();
			progress.HttpSendProgress += HttpSendProgress;

			WebProxy myProxy = WebProxy.GetDefaultProxy();

			if (!string.IsNullOrEmpty( proxyAddrAndPort ))
				myProxy = new WebProxy( proxyAddrAndPort );

			if (!string.IsNullOrEmpty( proxyUserName ))
			{
				myProxy.Credentials = new NetworkCredential( proxyUserName, proxyPwd );
			}

            var handler = new HttpClientHandler()
            {
                Proxy = myProxy,
                UseProxy = true
            };

			// The extension is taken without its dot: "notes.PDF" gives "PDF", and a name with no
			// extension gives "".
			string ext = Path.GetExtension( fileFullPath ).Replace( ".", "" );

			// Only mimeType is URL-encoded; fileType and the extension go into the query as they
			// are.
			Uri address = new Uri( StateWatcher.getServerUrl( true, false ) + @"upload_file?fileType=" + fileType + @"&mimeType=" + HttpUtility.UrlEncode( mimeType ) + @"&fileExtension=" + ext );
			// PDF and EPUB files, in any letter case, go to upload/book; everything else goes to
			// upload_file with the same query.
			if ("pdf".Equals( ext, StringComparison.OrdinalIgnoreCase ) || "epub".Equals( ext, StringComparison.OrdinalIgnoreCase ))
			{
				address = new Uri( StateWatcher.getServerUrl( true, false ) + @"upload/book?fileType=" + fileType + @"&mimeType=" + HttpUtility.UrlEncode( mimeType ) + @"&fileExtension=" + Path.GetExtension( fileFullPath ).Replace( ".", "" ) );
			}

			HttpRequestMessage request = new HttpRequestMessage( HttpMethod.Post, address );

			// The body is sent right after the headers, without waiting for 100-continue.
			request.Headers.ExpectContinue = false;

			request.Headers.Add( "Authorization", "Bearer " + CacheHolder.Instance.GetValue( "AccessToken" ) );


			MultipartFormDataContent multiPartContent = new MultipartFormDataContent( "----DalreNorBoundary" );

			// The file stays open until the request is disposed in the continuation.
			var fileContent = new StreamContent( File.Open( fileFullPath, FileMode.Open ) );
			fileContent.Headers.Add( "Content-Type", "application/octet-stream" );
			// Fixed part name and file name; the local file name is not sent.
			multiPartContent.Add( fileContent, "file", "dummyName" );

			request.Content = multiPartContent;


			var client = HttpClientFactory.Create( handler, new[] {progress} );


			client.Timeout = new TimeSpan( 0, 5, 0 );

			try
			{
				// ResponseContentRead buffers the body, so it can still be read after the client
				// is disposed.
				client.SendAsync( request, HttpCompletionOption.ResponseContentRead, CancellationToken.None )
					.ContinueWith( (task) =>
					{
						request.Dispose(); // sent and answered (read in whole): the file closes with the request, the handlers with the client
						client.Dispose();
						try
						{
							if (task.Result.IsSuccessStatusCode)
							{
								var response = task.Result;
								var statusCode = response.StatusCode;
								var content = response.Content;
								if (content != null)
								{
									var contents = content.ReadAsStringAsync().Result;

									// result is set only when ReqParser accepts the body;
									// otherwise UploadFile returns "".
									if (!ReqParser.IsResponseSuccessful( contents, out var responseContents ))
									{
										LogWriter.Instance.WriteToLog( "Upload file error.\nContents: " + contents + "\nHttpResponseMessage: " + response + "\nHttpStatusCode: " + statusCode.ToString() );
										finished = true;
									}
									else
									{
										result = contents;
										Console.WriteLine( "Upload finished" );
										finished = true;
									}
								}
								else
								{
									Console.WriteLine( "Upload error" );
									LogWriter.Instance.WriteToLog( "Upload file error.\nHttpContent=null\nHttpResponseMessage: " + response + "\nHttpStatusCode: " + statusCode.ToString() );
									finished = true;
								}
							}
							else
							{
								Console.WriteLine( "Upload error" );
								LogWriter.Instance.WriteToLog( "Upload file error.\nHttpResponseMessage: " + task.Result.Content + "\nHttpStatusCode: " + task.Result.StatusCode.ToString() + "\nReason: " + task.Result.ReasonPhrase );
								finished = true;
							}
						}
						catch (Exception ex)
						{
							if (SendUploadError != null)
								SendUploadError( Utility.ExceptionToStr( ex ) );
							finished = true;
						}
					} );

			}
			catch (Exception ex)
			{
				if (SendUploadError != null)
					SendUploadError( Utility.ExceptionToStr( ex ) );
			}

		}

	}

}

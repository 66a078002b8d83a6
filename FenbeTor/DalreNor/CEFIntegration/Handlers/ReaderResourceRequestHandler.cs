/*
 * Answers the reader's web requests from local data without going to the network. The API host
 * form is first rewritten to the rcreader form. The path is then split into a route and the rest,
 * and the rest goes to a file lookup or the PDF renderer. A book or cover is served only if it
 * belongs to one of the user's server or local books. An unknown route, a failed lookup or an
 * exception ends in a 404, and exceptions are also logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using CefSharp;
using CefSharp.Handler;
using FenbeTor.Logic.RCLibrary;
using CaldaDor;

namespace DalreNor.CEFIntegration.Handlers
{
    /// <summary>
    /// Serves the reader's own URLs (https://rcreader/... or https://&lt;api host&gt;/rcreader/...) from local data:
    ///   resources/&lt;file&gt;           web-component bundle in the app data folder ("content.html": the newest content_&lt;version&gt;.html)
    ///   bookbytes/&lt;local path&gt;     the bytes of the book file, as stored (only a path that is the file of one of the user's books)
    ///   render/&lt;page&gt;?width=&amp;height=  PNG of a page of the open PDF (without size: its original size); render/&lt;page&gt;/size: {"width","height"}
    ///   thumbnail/&lt;file name&gt;      the downloaded cover of the book whose cover has that file name
    /// </summary>
    public class ReaderResourceRequestHandler : ResourceRequestHandler
    {
        private const string ReaderUrl = "https://rcreader/";

        protected override IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            try
            {
                string url = request.Url.Replace("https://" + StateWatcher.getApiHostName() + "/rcreader/", ReaderUrl);
                string path = url.Substring(ReaderUrl.Length);
                string query = "";
                int queryPos = path.IndexOfAny(new char[] { '?', '#' });
                if (queryPos >= 0)
                {
                    query = path.Substring(queryPos);
                    path = path.Substring(0, queryPos);
                }
                int slash = path.IndexOf('/');
                string route = slash >= 0 ? path.Substring(0, slash) : path;
                // Only the part after the first slash is unescaped, so "%20" in a file name
                // becomes a space, while the route must match as written.
                string rest = slash >= 0 ? Uri.UnescapeDataString(path.Substring(slash + 1)) : "";

                if (route.Equals("resources"))
                    return FromFile(GetResourceFilePath(rest));
                if (route.Equals("bookbytes"))
                    return FromFile(GetBookFilePath(rest));
                if (route.Equals("thumbnail"))
                    return FromFile(GetThumbnailFilePath(rest));
                if (route.Equals("render"))
                    return GetRenderedPage(rest, query);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("ReaderResourceRequestHandler: " + request.Url + ": " + e.Message);
            }
            // Also reached when a route throws, for example when int.Parse meets a page that is
            // not a number.
            return ResourceHandler.ForErrorMessage("Not found: " + request.Url, HttpStatusCode.NotFound);
        }

        private static string GetResourceFilePath(string fileName)
        {
            string dir = Utility.GetAppDataDalreNorDir();
            // Any directory part of the requested name is dropped, so only files directly in the
            // app data folder are served.
            string path = Path.Combine(dir, Path.GetFileName(fileName));
            // The fallback is tried only for a missing name without '_'. "content.html" looks up
            // the latest file for "content", but a missing "content_2.html" just gives a 404.
            if (!File.Exists(path) && fileName.IndexOf('_') < 0)
            {
                string latest = Utility.GetLatestWCFileName(Path.GetFileNameWithoutExtension(fileName));
                if (!string.IsNullOrEmpty(latest))
                    path = Path.Combine(dir, latest);
            }
            return path;
        }

        // the user's books: those of the server and the local ones
        private static List<RCBook> GetUserBooks()
        {
            // Server books come before local ones, and the lookups below return the first match in
            // this order.
            List<RCBook> books = new List<RCBook>();
            RCBookResult res = DataMgr.Instance.GetBookResult();
            if (res != null && res.book != null)
                books.AddRange(res.book);
            List<RCBook> localBooks = LocalCloudMgr.Instance.GetBooks();
            if (localBooks != null)
                books.AddRange(localBooks);
            return books;
        }

        private static string GetThumbnailFilePath(string fileName)
        {
            foreach (RCBook book in GetUserBooks())
            {
                string coverPath = book.getDownloadedCoverFilePath();
                // The match is by file name alone, so if two covers share a name, the first book
                // wins.
                if (!string.IsNullOrEmpty(coverPath) && Path.GetFileName(coverPath).Equals(fileName))
                    return coverPath;
            }
            return null;
        }

        private static string GetBookFilePath(string path)
        {
            // Both sides are normalised with GetFullPath, so two spellings of the same file match.
            // A relative request resolves against the current directory.
            string fullPath = Path.GetFullPath(path);
            foreach (RCBook book in GetUserBooks())
            {
                string bookPath = CloudsHolder.Instance.GetBookPath(book.id);
                if (!string.IsNullOrEmpty(bookPath) && Path.GetFullPath(bookPath).Equals(fullPath))
                    return bookPath;
            }
            return null;
        }

        private static IResourceHandler GetRenderedPage(string rest, string query)
        {
            string[] parts = rest.Split('/');
            int page = int.Parse(parts[0]);
            SizeF size = CaldaDorMgr.Instance.GetPdfDocumentPageOriginalSize(page);
            if (parts.Length > 1 && parts[1].Equals("size"))
            {
                string json = new ReqParser().ObjectToJsonString(new Dictionary<string, object> { { "width", size.Width }, { "height", size.Height } });
                return ResourceHandler.FromByteArray(Encoding.UTF8.GetBytes(json), "application/json");
            }
            NameValueCollection parameters = System.Web.HttpUtility.ParseQueryString(query);
            int width, height;
            // If either width or height is missing or not a number, both are replaced by the
            // original size scaled by 96/72. For example, 612 x 792 becomes 816 x 1056.
            if (!int.TryParse(parameters["width"], out width) || !int.TryParse(parameters["height"], out height))
            {
                width = (int)(size.Width * 96 / 72);
                height = (int)(size.Height * 96 / 72);
            }
            Image image = CaldaDorMgr.Instance.GetPdfDocumentImage(page, width, height);
            if (image == null)
                return ResourceHandler.ForErrorMessage("No page " + page, HttpStatusCode.NotFound);
            // The PNG is written to memory and the image freed. The stream is rewound so the
            // handler reads from its start, and the handler disposes of it.
            MemoryStream ms = new MemoryStream();
            image.Save(ms, ImageFormat.Png);
            image.Dispose();
            ms.Position = 0;
            return ResourceHandler.FromStream(ms, "image/png", true);
        }

        private static IResourceHandler FromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return ResourceHandler.ForErrorMessage("Not found: " + path, HttpStatusCode.NotFound);
            return ResourceHandler.FromFilePath(path, GetMimeType(path), true);
        }

        private static string GetMimeType(string path)
        {
            // The extension is lower-cased so ".PDF" matches. Any other extension is served as
            // application/octet-stream.
            string ext = (Path.GetExtension(path) ?? "").ToLower();
            if (ext.Equals(".html") || ext.Equals(".htm"))
                return "text/html";
            if (ext.Equals(".epub"))
                return "application/epub+zip";
            if (ext.Equals(".pdf"))
                return "application/pdf";
            if (ext.Equals(".png"))
                return "image/png";
            if (ext.Equals(".jpg") || ext.Equals(".jpeg"))
                return "image/jpeg";
            return "application/octet-stream";
        }
    }
}

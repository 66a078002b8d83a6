/*
 * Tests how the reader's request handler serves and refuses resources. HandlerFor builds a
 * RequestHandler with no browser and asks it which resource request handler a URL gets. Serve then
 * takes a response from that handler and reads its whole body. A book is served only while it is
 * listed in LocalCloudMgr's shared book list. The AppData collection keeps these tests from
 * running alongside others that use the same state.
 */
using System.Collections.Specialized;
using System.IO;
using CaldaDor;
using CefSharp;
using DalreNor.CEFIntegration.Handlers;
using FenbeTor.Logic.RCLibrary;
using Xunit;

namespace FenbeTor.Tests
{
    // The reader's request rules (CaldaDor.RequestHandler -> ReaderResourceRequestHandler): which URLs are served locally and from where.
    [Collection("AppData")]
    public class WebReaderTests
    {
        /// <summary>
        /// Method defaults to GET and Headers to an empty collection, so neither is null when the
        /// handler reads them.
        /// </summary>
        private class Request : IRequest
        {
            public string Url { get; set; }
            public string Method { get; set; } = "GET";
            public NameValueCollection Headers { get; set; } = new NameValueCollection();
        }

        /// <summary>
        /// The flags mark the request as a navigation and not a download; the value left in
        /// disableDefaultHandling is ignored.
        /// </summary>
        private static IResourceRequestHandler HandlerFor(string url)
        {
            bool disableDefaultHandling = false;
            return new RequestHandler(null).GetResourceRequestHandler(null, null, null, new Request { Url = url }, true, false, null, ref disableDefaultHandling);
        }

        /// <summary>
        /// CopyTo runs in every case, so the response stream must be non-null even for a 404.
        /// </summary>
        private static byte[] Serve(IResourceRequestHandler handler, string url, out IResourceHandler response)
        {
            response = handler.GetResourceHandler(null, null, null, new Request { Url = url });
            using (MemoryStream ms = new MemoryStream())
            {
                response.Stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        [Fact]
        public void BookbytesUrlOfTheApiHostServesTheBookFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "webreader-test book.epub");
            byte[] bytes = { 0x50, 0x4b, 3, 4, 1, 2, 3 };
            File.WriteAllBytes(path, bytes);
            // a local book (its file where the user keeps it)
            RCBook book = new RCBook { id = "webreader-test", downloadURI = path };
            // The request is served only while the book is in this list.
            LocalCloudMgr.Instance.GetBooks().Add(book);
            // as CaldaDorMgr.SetBookData forms it
            string url = "https://" + StateWatcher.getApiHostName() + "/rcreader/bookbytes/" + path;

            IResourceRequestHandler handler = HandlerFor(url);
            IResourceHandler response;
            byte[] served = Serve(handler, url, out response);

            // The API host with the bookbytes path is routed to the reader's own handler.
            Assert.IsType<ReaderResourceRequestHandler>(handler);
            Assert.Equal(200, response.StatusCode);
            Assert.Equal("application/epub+zip", response.MimeType);
            Assert.Equal(bytes, served);

            // a file that is no book of the user's is not served
            LocalCloudMgr.Instance.GetBooks().Remove(book);
            // The same handler is reused, so the book list is checked on each request and not when
            // the handler is made.
            Serve(handler, url, out response);
            Assert.Equal(404, response.StatusCode);
            File.Delete(path);
        }

        [Fact]
        public void MissingBookFileGivesNotFound()
        {
            // The file is never created, so the lookup fails on the missing path.
            string url = "https://rcreader/bookbytes/" + Path.Combine(Path.GetTempPath(), "no-such-book.pdf");
            IResourceHandler response;
            Serve(HandlerFor(url), url, out response);

            Assert.Equal(404, response.StatusCode);
        }

        [Fact]
        public void OtherHostsAreNotServedLocally()
        {
            string url = "https://example.org/rcreader/bookbytes/book.epub";
            IResourceRequestHandler handler = HandlerFor(url);

            Assert.IsNotType<ReaderResourceRequestHandler>(handler);
            // Null leaves the request to CEF's default loading.
            Assert.Null(handler.GetResourceHandler(null, null, null, new Request { Url = url }));
            // a page whose certificate is not trusted (-202) is cancelled, not left waiting for a callback that nobody calls
            Assert.False(new RequestHandler(null).OnCertificateError(null, null, (CefErrorCode)(-202), url, null, null));
        }
    }
}

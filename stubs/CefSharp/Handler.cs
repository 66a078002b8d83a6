// Stand-in for CefSharp.Handler.ResourceRequestHandler (CefSharp.dll), which the package registry does not serve.
// The default per-request handler: it gives no resource of its own, so the browser stand-in fetches the URL itself;
// a derived class (the program's ReaderResourceRequestHandler) overrides GetResourceHandler to answer from local data.
namespace CefSharp.Handler
{
    public class ResourceRequestHandler : IResourceRequestHandler
    {
        protected virtual IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return null;
        }

        IResourceHandler IResourceRequestHandler.GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return GetResourceHandler(chromiumWebBrowser, browser, frame, request);
        }

        protected virtual void Dispose()
        {
        }

        void System.IDisposable.Dispose()
        {
            Dispose();
        }
    }
}

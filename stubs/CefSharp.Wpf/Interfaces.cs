// Stand-in for CefSharp's browser, request and handler interfaces.
namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; set; }

        IRequestHandler RequestHandler { get; set; }

        ILifeSpanHandler LifeSpanHandler { get; set; }

        void RegisterJsObject(string name, object objectToBind, bool camelCaseJavascriptNames = true);
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IRequestHandler
    {
        /// <summary>
        /// Called before each navigation; returning true cancels it.
        /// </summary>
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect);
    }

    public interface ILifeSpanHandler
    {
    }
}

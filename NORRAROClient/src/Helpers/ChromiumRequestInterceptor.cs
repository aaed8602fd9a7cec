using CefSharp;

namespace NORRAROClient.Helpers
{
	/// <summary>
	/// Request handler of the client's browsers: navigation to a domain outside the allowed list is
	/// cancelled.
	/// </summary>
	public class ChromiumRequestInterceptor : ChromiumInterceptorBase, IRequestHandler
	{
		/// <summary>
		/// Returns true to cancel the navigation.
		/// </summary>
		public virtual bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
		{
			return IsDomainBlacklisted(request.Url);
		}
	}
}

using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using NORRAROClient.Views;

namespace NORRAROClient.Helpers
{
	/// <summary>
	/// Opens the popups of a page in a window of their own, under the same domain rules.
	/// </summary>
	public class ChromiumLifepsanHandler : ILifeSpanHandler
	{
		/// <summary>
		/// Cancels the popup and shows its address in a new ChromiumTabWindow instead. Called on a
		/// browser thread.
		/// </summary>
		public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, out IWebBrowser newBrowser)
		{
			newBrowser = null;
			Application.Current.Dispatcher.Invoke(() =>
			{
				ChromiumWebBrowser popupBrowser = new ChromiumWebBrowser
				{
					RequestHandler = new ChromiumRequestInterceptor(),
					LifeSpanHandler = this
				};
				ChromiumTabWindow window = new ChromiumTabWindow(popupBrowser);
				window.Closed += (sender, args) => window.Cleanup();
				window.Show();
				popupBrowser.Address = targetUrl;
			});
			return true;
		}
	}
}

using System;
using System.Diagnostics;

namespace NORRAROClient.Helpers
{
	internal static class Utils
	{
		/// <summary>
		/// Opens the address in the system's default browser. An empty address does nothing, and a
		/// failure is logged.
		/// </summary>
		public static void TryLaunchingBrowser(string url)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				Logger.Warning("No address to open in the browser.");
				return;
			}
			try
			{
				Process.Start(url);
			}
			catch (Exception exception)
			{
				Logger.Error("Couldn't open " + url + " in the browser", exception);
			}
		}
	}
}

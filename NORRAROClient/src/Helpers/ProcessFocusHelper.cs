using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NORRAROClient.Helpers
{
	internal static class ProcessFocusHelper
	{
		private const int SW_RESTORE = 9;

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		/// <summary>
		/// Brings the main window of the process to the foreground, restoring it when minimized. A
		/// process that has exited or has no window is left alone. Touches no WPF object, so it runs
		/// on any thread.
		/// </summary>
		public static void BringToFront(Process process)
		{
			try
			{
				if (process == null || process.HasExited)
				{
					return;
				}
				process.Refresh();
				IntPtr handle = process.MainWindowHandle;
				if (handle == IntPtr.Zero)
				{
					return;
				}
				if (IsIconic(handle))
				{
					ShowWindow(handle, SW_RESTORE);
				}
				SetForegroundWindow(handle);
			}
			catch (Exception exception)
			{
				Logger.Warning("Couldn't bring process to front: " + exception.Message);
			}
		}
	}
}

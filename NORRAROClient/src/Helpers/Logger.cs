using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using NORRARO.WebAPI.Contracts.DTO;

namespace NORRAROClient.Helpers
{
	/// <summary>
	/// Writes Logs/clientLogs.txt in the client's folder. It needs nothing else of the client, so it
	/// works from the App static constructor and from the assembly load check.
	/// </summary>
	internal static class Logger
	{
		private static readonly object fileLock = new object();

		private static readonly string logsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

		private static readonly string logFilePath = Path.Combine(logsDirectory, "clientLogs.txt");

		private const string crashReporterExeName = "NORRARO.CrashReporter.exe";

		internal static string CrashesDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoVex\\crashes");

		public static void Debug(string message)
		{
			Write("DEBUG", message);
		}

		public static void Info(string message)
		{
			Write("INFO", message);
		}

		public static void Warning(string message)
		{
			Write("WARNING", message);
		}

		public static void Error(string message)
		{
			Write("ERROR", message);
		}

		public static void Error(string message, Exception exception)
		{
			Write("ERROR", message + Environment.NewLine + exception);
		}

		/// <summary>
		/// Logs the exception, writes it as a crash file for the crash reporter and starts the
		/// reporter, which reads and sends the files of the crashes folder.
		/// </summary>
		public static void Crash(Exception exception)
		{
			Write("CRASH", exception.ToString());
			try
			{
				WriteCrashFile(exception);

				string reporterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, crashReporterExeName);
				if (File.Exists(reporterPath))
				{
					Process.Start(reporterPath);
				}
			}
			catch (Exception e)
			{
				Write("ERROR", "Couldn't report the crash: " + e);
			}
		}

		/// <summary>
		/// Writes the exception as a crash file of the crashes folder; returns the file's path.
		/// </summary>
		internal static string WriteCrashFile(Exception exception)
		{
			Directory.CreateDirectory(CrashesDirectory);
			CrashData crash = new CrashData
			{
				ExceptionMessage = exception.Message,
				StackTrace = exception.StackTrace ?? string.Empty,
				CPUName = HardwareReporter.CPUName,
				GPUData = HardwareReporter.GPUData,
				SystemMemory = HardwareReporter.SystemMemory,
				OS = HardwareReporter.OSName,
				DateHappend = DateTime.Now
			};
			string fileName = CrashData.CrashPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt";
			string path = Path.Combine(CrashesDirectory, fileName);
			File.WriteAllText(path, JsonConvert.SerializeObject(crash, Formatting.Indented));
			return path;
		}

		private static void Write(string level, string message)
		{
			string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
			// Logging never throws: a log that cannot be written is only lost.
			lock (fileLock)
			{
				try
				{
					Directory.CreateDirectory(logsDirectory);
					File.AppendAllText(logFilePath, line);
				}
				catch (Exception)
				{
				}
			}
		}
	}
}

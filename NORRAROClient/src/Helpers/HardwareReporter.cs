using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NORRAROClient.Helpers
{
	/// <summary>
	/// Hardware facts read once through WMI. Where WMI cannot be asked, a value is empty and the
	/// checks built on it answer false.
	/// </summary>
	internal static class HardwareReporter
	{
		private static readonly Lazy<List<string>> gpuNames = new Lazy<List<string>>(() => QueryWmi("Win32_VideoController", "Name"));

		private static List<string> mftNames = new List<string>();

		public static string CPUName => string.Join(", ", QueryWmi("Win32_Processor", "Name"));

		public static string GPUData => string.Join(Environment.NewLine, gpuNames.Value);

		public static string SystemMemory
		{
			get
			{
				long bytes;
				string total = QueryWmi("Win32_ComputerSystem", "TotalPhysicalMemory").FirstOrDefault();
				return long.TryParse(total, out bytes) ? DirectoryHelper.GetReadableStringFromBytes(bytes) : string.Empty;
			}
		}

		public static string OSName
		{
			get
			{
				string caption = QueryWmi("Win32_OperatingSystem", "Caption").FirstOrDefault();
				return (caption == null ? "" : caption + " ") + Environment.OSVersion;
			}
		}

		/// <summary>
		/// Vista, 7, 8 and 8.1.
		/// </summary>
		public static bool IsNT6 => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 6;

		public static bool IsWin7 => IsNT6 && Environment.OSVersion.Version.Minor == 1;

		private static bool IsWin10 => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10;

		public static bool IsNvidia => gpuNames.Value.Any(IsNvidiaName);

		/// <summary>
		/// NVENC came with the GeForce 600 series (Kepler).
		/// </summary>
		public static bool IsNvidiaWithNVENC => gpuNames.Value.Any(name => IsNvidiaName(name) && GetNvidiaModelNumber(name) >= 600);

		/// <summary>
		/// HEVC encoding works on GTX 950 and newer cards on Windows 10.
		/// </summary>
		public static bool IsNvidiaWithHEVC => IsWin10 && gpuNames.Value.Any(name => IsNvidiaName(name) && GetNvidiaModelNumber(name) >= 950);

		public static bool IsIntelHDWithQS => gpuNames.Value.Any(name => name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0
			&& (name.IndexOf("HD Graphics", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Iris", StringComparison.OrdinalIgnoreCase) >= 0));

		public static bool HasAMDMFT => mftNames.Any(name => name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0);

		public static bool HasNVIDIAMFT => mftNames.Any(name => name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0);

		/// <summary>
		/// Keeps the names of the Media Foundation H.264 encoders found on this machine.
		/// </summary>
		public static void SeedMFTList(List<string> names)
		{
			mftNames = names;
		}

		/// <summary>
		/// A hash of the processor, board and BIOS identifiers and the machine name: the same on
		/// every start on one machine.
		/// </summary>
		public static string GenerateMachineID()
		{
			string source = string.Join("|",
				string.Join(",", QueryWmi("Win32_Processor", "ProcessorId")),
				string.Join(",", QueryWmi("Win32_BaseBoard", "SerialNumber")),
				string.Join(",", QueryWmi("Win32_BIOS", "SerialNumber")),
				Environment.MachineName);
			using (SHA256 sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
				return string.Concat(hash.Select(b => b.ToString("x2")));
			}
		}

		private static bool IsNvidiaName(string name)
		{
			return name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// The model number of a GeForce name, such as 1060 for "NVIDIA GeForce GTX 1060"; 0 when
		/// the name has none.
		/// </summary>
		private static int GetNvidiaModelNumber(string name)
		{
			Match match = Regex.Match(name, "(?:GTX|RTX|GT|TITAN)\\s*(\\d{3,4})", RegexOptions.IgnoreCase);
			return match.Success ? int.Parse(match.Groups[1].Value) : 0;
		}

		internal static List<string> QueryWmi(string wmiClass, string property, string condition = null)
		{
			// WMI is called in a method of its own, so a runtime without System.Management fails
			// inside this try as well.
			try
			{
				return QueryWmiValues(wmiClass, property, condition);
			}
			catch (Exception e)
			{
				Logger.Debug("WMI query of " + wmiClass + "." + property + " failed: " + e.Message);
				return new List<string>();
			}
		}

		private static List<string> QueryWmiValues(string wmiClass, string property, string condition)
		{
			List<string> values = new List<string>();
			string query = "SELECT " + property + " FROM " + wmiClass + (condition == null ? "" : " WHERE " + condition);
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
			{
				foreach (ManagementBaseObject item in searcher.Get())
				{
					string value = item[property]?.ToString().Trim();
					if (!string.IsNullOrEmpty(value))
					{
						values.Add(value);
					}
				}
			}
			return values;
		}
	}
}

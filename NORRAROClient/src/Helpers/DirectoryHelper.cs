using System;
using System.IO;

namespace NORRAROClient.Helpers
{
	internal static class DirectoryHelper
	{
		private static readonly string[] sizeUnits = { "B", "KB", "MB", "GB", "TB" };

		/// <summary>
		/// Moves every file of the source tree into the destination tree, replacing files of the
		/// same name and keeping the destination's other files, then deletes the source. Works
		/// across volumes.
		/// </summary>
		public static void MoveDirectory(string source, string destination)
		{
			source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			Directory.CreateDirectory(destination);
			foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
			{
				Directory.CreateDirectory(Path.Combine(destination, directory.Substring(source.Length + 1)));
			}
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(destination, file.Substring(source.Length + 1));
				if (File.Exists(target))
				{
					File.Delete(target);
				}
				File.Move(file, target);
			}
			Directory.Delete(source, true);
		}

		/// <summary>
		/// A byte count for people, such as "1.5 GB".
		/// </summary>
		public static string GetReadableStringFromBytes(long bytes)
		{
			double value = bytes;
			int unit = 0;
			while (Math.Abs(value) >= 1024 && unit < sizeUnits.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			return string.Format("{0:0.#} {1}", value, sizeUnits[unit]);
		}
	}
}

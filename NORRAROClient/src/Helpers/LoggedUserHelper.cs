using System;
using System.IO;
using Newtonsoft.Json;
using NORRAROClient.ViewModels;

namespace NORRAROClient.Helpers
{
	internal class LoggedUserHelper
	{
		private static LoggedUserHelper instance;

		private const string UserConfigFileName = "userconfig.conf";

		public static LoggedUserHelper Instance => instance ?? (instance = new LoggedUserHelper());

		/// <summary>
		/// The signed-in user; null until a login (or offline mode) sets it.
		/// </summary>
		public UserViewModel LoggedUser { get; set; }

		public UserConfig UserConfig { get; private set; }

		private LoggedUserHelper()
		{
		}

		/// <summary>
		/// A missing or unreadable file gives a new config, as on the user's first launch.
		/// </summary>
		public void LoadUserConfig(string directoryPath)
		{
			string path = Path.Combine(directoryPath, UserConfigFileName);
			UserConfig = null;
			try
			{
				if (File.Exists(path))
				{
					UserConfig = JsonConvert.DeserializeObject<UserConfig>(File.ReadAllText(path));
				}
			}
			catch (Exception exception)
			{
				Logger.Error("Couldn't load user config", exception);
			}
			if (UserConfig == null)
			{
				UserConfig = new UserConfig();
			}
		}

		public void SaveUserConfig(string directoryPath)
		{
			try
			{
				Directory.CreateDirectory(directoryPath);
				File.WriteAllText(Path.Combine(directoryPath, UserConfigFileName), JsonConvert.SerializeObject(UserConfig, Formatting.Indented));
			}
			catch (Exception exception)
			{
				Logger.Error("Couldn't save user config", exception);
			}
		}
	}
}

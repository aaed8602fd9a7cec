namespace NORRAROClient.Helpers
{
	/// <summary>
	/// Settings of one user, kept in the user's folder of the config directory.
	/// </summary>
	public class UserConfig
	{
		public bool IsFirstLaunch { get; set; } = true;
	}
}

using System.Configuration;
using NORRARO.Shared.Config;
using NORRARO.WebAPI.Proxy;

namespace NORRAROClient.Helpers
{
	/// <summary>
	/// Holds the one API client of the process, so its events and tokens are shared by every caller.
	/// </summary>
	internal class APIClientHelper
	{
		private static APIClientHelper instance;

		private static readonly object instanceLock = new object();

		public static APIClientHelper Instance
		{
			get
			{
				lock (instanceLock)
				{
					return instance ?? (instance = new APIClientHelper());
				}
			}
		}

		public APIClient Client { get; }

		private APIClientHelper()
		{
			// The server address comes from the ApiServerAddress setting of App.config.
			string address = ConfigurationManager.AppSettings["ApiServerAddress"];
			if (string.IsNullOrWhiteSpace(address))
			{
				address = Endpoints.DefaultApiServerAddress;
			}
			Logger.Info("API server: " + address);
			Client = new APIClient(address);
		}
	}
}

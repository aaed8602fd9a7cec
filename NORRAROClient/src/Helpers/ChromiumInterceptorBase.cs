/*
 * Checks whether a browser request may go ahead by matching its host against a fixed allow list.
 * Blank or "about:blank" addresses always pass, and any host not on the list is logged and
 * reported as blacklisted.
 */
using CefSharp;
using System;
using System.Collections.Generic;

namespace NORRAROClient.Helpers
{
	public class ChromiumInterceptorBase
	{
		/// <summary>
		/// Only the keys are used; the null values are never read.
		/// </summary>
		private readonly Dictionary<string, object> allowedDomains = new Dictionary<string, object>
		{
			{
				"company.example",
				null
			},
			{
				"blog.company.example",
				null
			},
			{
				"youtube.com",
				null
			},
			{
				"paypal.com",
				null
			},
			{
				"google.com",
				null
			},
			{
				"apis.google.com",
				null
			},
			{
				"support.company.example",
				null
			}
		};

		protected bool IsDomainBlacklisted(string requestURL)
		{
			if (string.IsNullOrWhiteSpace(requestURL) || requestURL == "about:blank")
			{
				return false;
			}
			Uri uri = new Uri(requestURL);
			string host = uri.Host;
			if (host.StartsWith("www."))
			{
				host = host.Remove(0, 4);
			}
			if (allowedDomains.ContainsKey(host))
			{
				return false;
			}
			Logger.Debug($"Browsing to {host} denied by security policy.");
			return true;
		}
	}
}

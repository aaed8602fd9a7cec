/*
 * Handles calls from browser pages: Buy starts a browser login for a store path, and AutoLogin
 * runs the view model's token login on the thread pool. Token logins are rate-limited by a budget
 * that starts at 5 and drops by one per call under autoLoginBudgetLock. A one-minute timer refills
 * the budget.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using NORRAROClient.Annotations;
using NORRAROClient.ViewModels;

namespace NORRAROClient.Helpers
{
	public class ChromiumInterop
	{
		private readonly MainWindowViewModel vm;

		private readonly object autoLoginBudgetLock = new object();

		private int autoLoginBudget = 5;

		public ChromiumInterop([NotNull] MainWindowViewModel vm)
		{
			this.vm = vm;
			DispatcherTimer dispatcherTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMinutes(1.0)
			};
			dispatcherTimer.Tick += delegate
			{
				// The budget is refilled only while it is below 5, by adding 5, so 4 becomes 9.
				if (autoLoginBudget < 5)
				{
					lock (autoLoginBudgetLock)
					{
						autoLoginBudget += 5;
					}
				}
			};
			dispatcherTimer.Start();
		}

		public void Buy(string id)
		{
			// The pattern has no end anchor, so anything may follow the digits-hyphen-word prefix.
			if (Regex.IsMatch(id, "^\\d+-\\w+"))
			{
				APIClientHelper.Instance.Client.LaunchBrowserAndLogin($"Store/app/{id}/buy");
			}
			else
			{
				Logger.Error("Invalid external buy game: " + id);
			}
		}

		public void AutoLogin()
		{
			lock (autoLoginBudgetLock)
			{
				if (autoLoginBudget < 1)
				{
					return;
				}
				autoLoginBudget--;
			}
			Task.Run(delegate
			{
				return vm.DoTokenLogin();
			});
		}
	}
}

/*
 * Checks two things that may need elevated rights and hands the work to a separate admin process
 * when they fail. CheckProtocole reads the protocol's open command from the registry, and
 * CheckPermissions probes a fixed set of directories by creating a throw-away file in each. When a
 * check fails, AskForAdminOperations asks the user with a Yes/No dialog. ExecuteOperation then
 * writes a message through the interprocess helper, starts the admin executable and waits on a
 * named manual-reset event. The singleton opens that event once, and ExecuteOperation resets it
 * before each launch.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System;
using System.Diagnostics;
using System.Threading;
using NORRARO.ClientCommunication;
using NORRAROClient.Properties;

namespace NORRAROClient.Helpers
{
	internal class AdminOperationsHelper
	{
		/// <summary>
		/// Created on the first read of Instance, which also opens the named event.
		/// </summary>
		private static AdminOperationsHelper instance;

		private readonly string eventName = "vreadminoperationlock";

		private EventWaitHandle executionLock;

		public static AdminOperationsHelper Instance => instance ?? (instance = new AdminOperationsHelper());

		private AdminOperationsHelper()
		{
			// If an event with this name already exists, that event is opened with its current
			// state, and initialState applies only when it is newly created.
			executionLock = new EventWaitHandle(initialState: false, EventResetMode.ManualReset, eventName);
		}

		public void ExecuteOperation(AdminOperations operation, string param)
		{
			// Each supported operation fills in Type and Body, and any other value throws before a
			// message is written or a process is started.
			NorraroMessage message = default(NorraroMessage);
			switch (operation)
			{
			case AdminOperations.RegisterProtocole:
				message.Type = MessageType.RegisterProtocole;
				message.Body = param;
				break;
			case AdminOperations.SetPermissions:
				message.Type = MessageType.SetPermissions;
				// This operation sends an empty body and ignores param.
				message.Body = "";
				break;
			default:
				throw new ArgumentOutOfRangeException("operation");
			}
			if (message.Type != default(MessageType))
			{
				// The message is written before the admin process is launched, so it is already in
				// place when the process starts.
				InterprocessCommunicationHelper.Instance.WriteManualStream(message);
				// Cleared before each start, so this wait ends only when this helper sets it.
				executionLock.Reset();
				Process process = new Process();
				ProcessStartInfo startInfo = new ProcessStartInfo("Cyvovex.AdminTasks.exe");
				process.StartInfo = startInfo;
				try
				{
					process.Start();
				}
				catch (System.ComponentModel.Win32Exception ex)
				{
					// The user declined the elevation prompt, or the helper could not be started.
					Logger.Error("The admin helper did not start.", ex);
					return;
				}
				// Blocks the calling thread until the helper sets the event, or until it has exited
				// without setting it.
				while (!executionLock.WaitOne(100) && !process.HasExited)
				{
				}
				// Reached only after a successful start and the wait.
				process.Dispose();
			}
		}

		/// <summary>
		/// Re-registers when the "cyvovex" key is missing or its open command differs from the
		/// quoted path plus "%1". For example, C:\App\c.exe must appear as "C:\App\c.exe" "%1".
		/// </summary>
		public void CheckProtocole(string path)
		{
			RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey("cyvovex");
			bool needsRegistration = false;
			if (registryKey == null)
			{
				needsRegistration = true;
			}
			else
			{
				RegistryKey commandKey = Registry.ClassesRoot.OpenSubKey("cyvovex\\shell\\open\\command");
				// The value is null when the command key or its default value is missing or is not
				// a string, and null never equals the expected text, so registration is triggered.
				string command = commandKey?.GetValue(string.Empty) as string;
				if ("\"" + path + "\" \"%1\"" != command)
				{
					needsRegistration = true;
				}
				commandKey?.Close();
				registryKey.Close();
			}
			if (needsRegistration)
			{
				// Administrators register directly in this process; other users must agree first,
				// and if they decline nothing is changed.
				if (!NORRARO.ClientCommunication.Utilities.IsUserAdministrator())
				{
					if (AskForAdminOperations())
					{
						ExecuteOperation(AdminOperations.RegisterProtocole, path);
					}
				}
				else
				{
					new ProtocleRegistrationHelper().RegisterProtocole(path);
				}
			}
		}

		public void CheckPermissions()
		{
			// Relative names resolve against the current working directory.
			string[] directories = new string[6]
			{
				"Config",
				"Content",
				"Logs",
				"ImagesCache",
				"VRClient",
				"Cache"
			};
			bool allWritable = true;
			foreach (string directory in directories)
			{
				// Missing directories are skipped rather than counted as failures, and the first
				// unwritable one ends the scan.
				if (System.IO.Directory.Exists(directory) && !IsDirectoryWritable(directory))
				{
					allWritable = false;
					break;
				}
			}
			if (!allWritable && AskForAdminOperations())
			{
				ExecuteOperation(AdminOperations.SetPermissions, null);
			}
		}

		public bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
		{
			try
			{
				// A random file name with DeleteOnClose means the probe file is removed when the
				// using block disposes it.
				using (System.IO.File.Create(System.IO.Path.Combine(dirPath, System.IO.Path.GetRandomFileName()), 1, System.IO.FileOptions.DeleteOnClose))
				{
				}
				return true;
			}
			catch
			{
				// Every exception, including a missing directory, counts as not writable unless
				// the caller asks for it to be rethrown.
				if (throwIfFails)
				{
					throw;
				}
				return false;
			}
		}

		private bool AskForAdminOperations()
		{
			TaskDialog taskDialog = new TaskDialog
			{
				AllowDialogCancellation = true,
				WindowTitle = Resources.RegisterUpdateRequiredTitle,
				MainInstruction = Resources.RegisterUpdateRequiredBasicInfo,
				ExpandedInformation = Resources.RegisterUpdateRequiredExpandedInfo
			};
			TaskDialogButton yesButton = new TaskDialogButton(ButtonType.Yes);
			TaskDialogButton noButton = new TaskDialogButton(ButtonType.No);
			taskDialog.Buttons.Add(yesButton);
			taskDialog.Buttons.Add(noButton);
			// Only Yes returns true; No, cancelling or closing the dialog returns false.
			TaskDialogButton pressedButton = taskDialog.ShowDialog();
			if (pressedButton == yesButton)
			{
				return true;
			}
			return false;
		}
	}
}

using System.Diagnostics;
using System.IO;
using Logging;

namespace BadgeMakerShared
{
	/// <summary>
	/// The other programs of the suite, installed beside this one.
	/// </summary>
	public static class BadgeMakerSoftware
	{
		public static bool IsInstalled(string exePath)
		{
			return File.Exists(exePath);
		}

		public static void Launch(string exePath, ILogger logger, string arguments = "", bool waitForExit = false)
		{
			logger.Info("Launching '{0}' {1}", exePath, arguments);
			using (var process = Process.Start(new ProcessStartInfo(exePath, arguments) { WorkingDirectory = Path.GetDirectoryName(exePath) }))
			{
				if (waitForExit)
				{
					process.WaitForExit();
				}
			}
		}
	}
}

namespace BadgeMakerShared.Util
{
	/// <summary>
	/// Runs the installed updater program: "--check" exits with 1 when an update is available,
	/// "--install" downloads and installs it. Without an updater there are no updates.
	/// </summary>
	public static class Updater
	{
		public static bool HasUpdatesAvailable(string updaterPath, ILogger logger)
		{
			if (!File.Exists(updaterPath))
			{
				return false;
			}
			try
			{
				using (var process = Process.Start(new ProcessStartInfo(updaterPath, "--check") { UseShellExecute = false, CreateNoWindow = true }))
				{
					process.WaitForExit();
					return process.ExitCode == 1;
				}
			}
			catch (System.Exception ex)
			{
				logger.Warning("Failed to check for updates:", ex);
				return false;
			}
		}

		public static void DownloadAndInstallUpdates(string updaterPath, ILogger logger)
		{
			try
			{
				BadgeMakerSoftware.Launch(updaterPath, logger, "--install");
			}
			catch (System.Exception ex)
			{
				logger.Warning("Failed to start the update:", ex);
			}
		}
	}
}

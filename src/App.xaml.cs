/*
 * Sets up the WPF application process: the constructor hooks process-wide exception handlers and
 * reads command-line options. The Startup handler then loads brand styles, string tables and
 * settings, copies example projects once, and creates the metrics client as its last step.
 * Exceptions from the handlers go through ReportException, which sends them as metrics when a
 * client exists and is enabled, or otherwise writes crash data to disk. The removekey option takes
 * a separate path that deactivates the license and shuts the application down with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BadgeMakerDesign;
using Common;
using Licensing;
using Localization;
using Logging;
using Metrics;
using NDesk.Options;

namespace BadgeMakerDesignUI
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : System.Windows.Application
	{
		/// <summary>
		/// Created first in the constructor, so the exception handlers and command-line handling
		/// below can already log.
		/// </summary>
		public ILogger Logger { get; }
		/// <summary>
		/// Stays null until the last step of Application_Startup; ReportException and
		/// Application_Exit both allow for that.
		/// </summary>
		public IMetrics Metrics { get; private set; }
		/// <summary>
		/// Set from the -o/--open option; stays null when the option is absent.
		/// </summary>
		public string OpenCardDesignName { get; private set; }

		public App()
		{
			// Any exception while wiring handlers or parsing arguments is caught and dropped, so
			// construction still completes.
			try
			{
				this.Logger = Logging.Logger.GetLogger("design_logger");

				if (AppDomain.CurrentDomain != null)
					AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;

				System.Threading.Tasks.TaskScheduler.UnobservedTaskException += this.TaskScheduler_UnobservedTaskException;

				// Runs in the constructor, so removekey handling happens before Startup has loaded
				// string tables or created metrics.
				this.HandleCommandLineArguments();
			}
			catch (Exception)
			{
			}
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			this.Logger.Critical("Unhandled exception:", e.ExceptionObject as Exception);
			// true marks a crash: when metrics are off, only crashes are written to the crash
			// report file.
			this.ReportException(e.ExceptionObject as Exception, true);
		}

		private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
		{
			this.Logger.Critical("Unobserved task exception:", e.Exception);
			// Passes false, so these are tagged "Auto" in metrics and never written to the crash
			// report file.
			this.ReportException(e.Exception, false);
		}

		private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
		{
			var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			this.Logger.Info("Starting BadgeMaker Design v{0}.", version);

			// The brand's style dictionary is merged at startup so that windows created afterwards
			// can resolve the brand's resources.
			Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() { Source = new Uri("pack://application:,,,/Branding/" + Branding.Brand.EmbeddedResourceFolderName + "/BrandSpecificStyle.xaml") });

			try
			{
				this.Logger.Info("OS: " + OSUtil.GetOperatingSystemFullName());
			}
			catch (Exception ex)
			{
				this.Logger.Info("Unable to determine OS version:", ex);
			}

			this.Logger.Info("Running as a {0} bits process.", Environment.Is64BitProcess ? "64" : "32" );

			LoadStringTables(this.Logger);

			//load settings
			try
			{
				this.Logger.Info("Loading settings");
				Settings.Default.Load(this.Logger);
				this.Logger.Info("Card designs folder is: '" + Settings.Default.ProjectsFolder + "'.");
			}
			catch (Exception ex)
			{
				this.Logger.Warning("Failed to load settings:", ex);
			}

			//copy examples
			try
			{
				// The marker file records that examples were copied; it is written only after both
				// copies succeed, so a failed copy is retried on the next start.
				var marker = Branding.Brand.GetFilePath(Branding.FilePath.ExampleProjectsCopiedMarker, Branding.PathHistory.Current);
				if (!System.IO.File.Exists(marker))
				{
					var baseFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					this.Logger.Info("Copying example projects to " + Branding.Brand.GetFolderPath(Branding.FolderPath.DefaultProjectsFolder, Branding.PathHistory.Current) + ".");
					Examples.CopyExampleProjects(baseFolder, Branding.Brand.GetFolderPath(Branding.FolderPath.DefaultProjectsFolder, Branding.PathHistory.Current));
					this.Logger.Info("Copying example designs to " + Branding.Brand.GetFolderPath(Branding.FolderPath.DefaultDesignProjectsFolder, Branding.PathHistory.Current) + ".");
					Examples.CopyExampleDesigns(baseFolder, Branding.Brand.GetFolderPath(Branding.FolderPath.DefaultDesignProjectsFolder, Branding.PathHistory.Current));
					System.IO.File.WriteAllText(marker, "");
				}
			}
			catch (Exception ex)
			{
				this.Logger.Warning("Failed to copy example projects and designs:", ex);
			}

			//initialize metrics
			this.Metrics = new ApplicationInsightsMetrics(Branding.Brand.MetricsInstrumentationKey, Branding.Brand.GetFilePath(Branding.FilePath.UserMetricsID, Branding.PathHistory.Current), OSUtil.GetOperatingSystemFullName(), true);
		}

		private void Application_Exit(object sender, System.Windows.ExitEventArgs e)
		{
			// Metrics may still be null if Startup did not reach its last step.
			this.Metrics?.Event("Exit", null);
			this.Metrics?.Send();
		}

		/// <summary>
		/// Loads every embedded translation resource of the current brand into the shared
		/// Localizer. The table name is the resource name after the prefix, with ".xml" removed and
		/// whitespace trimmed; for example, a resource named prefix + "fr.xml" yields the table
		/// "fr".
		/// </summary>
		private void LoadStringTables(ILogger logger)
		{
			var executingAssembly = Assembly.GetExecutingAssembly();
			var prefix = "BadgeMakerDesignUI.Branding." + Branding.Brand.EmbeddedResourceFolderName + ".Languages.translation";
			var translationIdentifiers = executingAssembly.GetManifestResourceNames().Where(identifier => identifier.StartsWith(prefix));

			foreach (var translationIdentifier in translationIdentifiers)
			{
				var name = translationIdentifier.Substring(prefix.Length).Replace(".xml", "").Trim();
				using (var stream = executingAssembly.GetManifestResourceStream(translationIdentifier))
				{
					logger.Info("Loading string table '{0}'.", name);
					Localizer.Instance.LoadStringTable(name, stream);
				}
			}
		}

		private void ReportException(Exception exception, bool isCrash)
		{
			// With an enabled client, the exception is sent with the version and CLR version
			// attached, and Send pushes it out right away.
			if (this.Metrics != null && this.Metrics.IsEnabled)
			{
				this.Metrics.Exception(exception, isCrash ? "Crash" : "Auto", new Dictionary<string, object>() { { "Version", Assembly.GetExecutingAssembly().GetName().Version}, { "CLR_Version", Environment.Version } });
				this.Metrics.Send();
			}
			else
			{
				if (isCrash)
				{
					try
					{
						// Without enabled metrics, a crash is binary-serialized to the brand's
						// crash report path; any failure while writing it is swallowed.
						using (var stream = System.IO.File.Create(Branding.Brand.GetFilePath(Branding.FilePath.CrashReport, Branding.PathHistory.Current)))
						{
							var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
							formatter.Serialize(stream, exception);
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private void HandleCommandLineArguments()
		{
			var removeLicenseKey = false;
			// "o|open=" needs a value, as in -o Badge or --open=Badge; removekey is a plain flag.
			var p = new OptionSet()
			{
				{ "o|open=", "", value => this.OpenCardDesignName = value },
				{ "removekey", value => removeLicenseKey = true }
			};

			// GetCommandLineArgs includes the executable path as its first item; Parse returns
			// unmatched items, and they are ignored here.
			p.Parse(Environment.GetCommandLineArgs());

			if (removeLicenseKey)
			{
				RemoveLicenseKeyAndExit();
			}
		}

		private void RemoveLicenseKeyAndExit()
		{
			try
			{
				// With explicit shutdown mode the application ends only through the Shutdown calls
				// below, whose exit codes report the outcome: 0 after deactivation, 1 if
				// deactivation returned false, 2 on an exception.
				System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

				//load settings
				Settings.Default.Load(this.Logger);

				var licenseModel = new LicensingModel(Settings.Default.LicenseProxySettings, LicensingModel.LicensedFeatures.Design, Branding.Brand.LicenseValidationServerURL, Branding.Brand.GetFilePath(Branding.FilePath.LicenseKey, Branding.PathHistory.Current), Branding.Brand.LicenseValidationKey, this.Logger);
				this.Logger.Info("Deactivating license key...");

				if (licenseModel.DeactivateLicense())
				{
					this.Logger.Info("License key has been deactivated.");
					// The local key file is removed only after the server deactivation succeeds.
					licenseModel.RemoveLicense();
					System.Windows.Application.Current.Shutdown();
				}
				else
				{
					this.Logger.Warning("Failed to deactivate license key.");
					System.Windows.Application.Current.Shutdown(1);
				}
			}
			catch (Exception ex)
			{
				this.Logger.Warning("Failed to deactivate license key:", ex);
				System.Windows.Application.Current.Shutdown(2);
			}
		}
	}
}

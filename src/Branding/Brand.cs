/*
 * Gathers the fixed brand values: service URLs, the license validation key, feature switches, and
 * the locations of the product's files and folders. GetFilePath and GetFolderPath map enum values
 * to paths under the program folder, the machine-wide application data folder, the user's
 * application data folder or the user's documents, each under one product folder name. The
 * licensing helpers turn a LicensingModel into an edition text key and a window title through
 * Localizer.
 */
using System;
using System.IO;
using System.Reflection;
using Licensing;
using Localization;

namespace BadgeMakerDesignUI.Branding
{
	public enum FilePath
	{
		ExampleProjectsCopiedMarker,
		UserMetricsID,
		UserMetricsConsent,
		CrashReport,
		LicenseKey,
		WindowPlacement,
		CachedResourceData,
		UpdaterExecutable,
		DataManagerExecutable,
		StoreExecutable,
		Settings
	}

	public enum FolderPath
	{
		DefaultProjectsFolder,
		DefaultDesignProjectsFolder,
		FontsCacheFolder
	}

	/// <summary>
	/// Pre_1_4_5 is where older versions kept the license file.
	/// </summary>
	public enum PathHistory
	{
		Current,
		Pre_1_4_5
	}

	/// <summary>
	/// The one brand: its names, locations, addresses and feature switches.
	/// </summary>
	public static class Brand
	{
		private const string ProductFolderName = "Card Designer";

		public static string EmbeddedResourceFolderName => "Default";
		public static bool IsTestEnvironment => false;
		public static string MetricsInstrumentationKey => "";
		public static string LicenseValidationServerURL => "http://localhost/license/";
		/// <summary>
		/// The public half of the key that signs offline licenses.
		/// </summary>
		public static string LicenseValidationKey => "<RSAKeyValue><Modulus>xwUcgYyhmngebiAklTr5VtnILbDxvTkRf9FrzfRsI4/2AkZIfVwocECVtoV6m1dZitjmKmQL0KsSFJWvlpAVrXvchMoPS9mCA7y5ghtM+xSSu7KlSdVABPR+kIxPMgCM/2hn4ccdIfRONyg37VGqi9QUajEEZM8oUHqILTN2saqvFi8b6q9SKQZKZUns7iS1EdBLVXItAOORXwLjqB0q+D9Fm7mnntdj5UzNpMHnJVx0hJzCnsvrCG282aBvcH+ppSYSH1WYL2FJpbKh0iR1CJDAZSLv2xp2YUweeURGLDG0hoBU2GzC4tkkvhoXpq49pJUnpYtienWiejve0GaH4Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		public static string OnlineServicesURL => "http://localhost/services/";
		public static string DynamicResourceDownloadURL => "http://localhost/resources/";
		/// <summary>
		/// Combined with the program's base folder, so this is a local file path, not a web
		/// address.
		/// </summary>
		public static string UserGuideURL => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserGuide.html");
		public static bool IsOverlayLayerSupported => true;
		public static bool IsPrintFeatureEnabled => true;
		public static bool IsDigitalDocumentEnabled => false;
		public static bool IsOnlineStoreEnabled => true;
		public static bool CanMigrateDataFromOldBadgeMakerLocations => true;
		public static bool IsOfflineLicenseSupportEnabled => true;
		public static bool AreAddonsVisibleInLicenseInformation => false;
		/// <summary>
		/// Read from the assembly that holds this class.
		/// </summary>
		public static Version PackageVersion => Assembly.GetExecutingAssembly().GetName().Version;

		private static string UserDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		private static string ProgramFolder => AppDomain.CurrentDomain.BaseDirectory;

		public static string GetFilePath(FilePath file, PathHistory history)
		{
			switch (file)
			{
				// Only the current license path lives in the machine-wide folder; a Pre_1_4_5
				// request falls through to the user's folder below.
				case FilePath.LicenseKey when history == PathHistory.Current:
					// Shared by every user of the machine.
					return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductFolderName, "license.xml");
				// Executables sit beside the program and need no user folder.
				case FilePath.UpdaterExecutable:
					return Path.Combine(ProgramFolder, "Updater.exe");
				case FilePath.DataManagerExecutable:
					return Path.Combine(ProgramFolder, "DataManager.exe");
				case FilePath.StoreExecutable:
					return Path.Combine(ProgramFolder, "Store.exe");
			}
			// Every remaining file lives in the user's data folder, which is created on each call
			// if it is absent.
			var folder = Directory.CreateDirectory(Path.Combine(UserDataFolder, ProductFolderName)).FullName;
			switch (file)
			{
				case FilePath.ExampleProjectsCopiedMarker:
					return Path.Combine(folder, "examples_copied");
				case FilePath.UserMetricsID:
					return Path.Combine(folder, "user_id");
				case FilePath.UserMetricsConsent:
					return Path.Combine(folder, "improvement_program.xml");
				case FilePath.CrashReport:
					return Path.Combine(folder, "crash_report.bin");
				case FilePath.LicenseKey:
					return Path.Combine(folder, "license.xml");
				case FilePath.WindowPlacement:
					return Path.Combine(folder, "window_placement.txt");
				case FilePath.CachedResourceData:
					return Path.Combine(folder, "resources.xml");
				// Settings, and any value not listed, maps to settings.xml.
				default:
					return Path.Combine(folder, "settings.xml");
			}
		}

		public static string GetFolderPath(FolderPath folder, PathHistory history)
		{
			// No folder is created here, unlike in GetFilePath.
			var documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ProductFolderName);
			switch (folder)
			{
				case FolderPath.DefaultProjectsFolder:
					return documents;
				case FolderPath.DefaultDesignProjectsFolder:
					return Path.Combine(documents, "Designs");
				// FontsCacheFolder, and any value not listed, is the Fonts folder under the user's
				// data folder.
				default:
					return Path.Combine(UserDataFolder, ProductFolderName, "Fonts");
			}
		}

		public static string GetLicenseDisplayNameKey(LicensingModel licensingModel)
		{
			// Checked first, so an evaluation license reads as Evaluation whatever editions it
			// enables; Basic is tested before Desktop.
			if (licensingModel.IsEvaluationLicense())
			{
				return "License.Edition.Evaluation";
			}
			if (licensingModel.IsFeatureEnabled(LicensingModel.LicensedFeatures.BasicEdition))
			{
				return "License.Edition.Basic";
			}
			// A license that enables neither edition, or having no validated data at all, gives
			// License.Edition.None.
			return licensingModel.IsFeatureEnabled(LicensingModel.LicensedFeatures.DesktopEdition) ? "License.Edition.Desktop" : "License.Edition.None";
		}

		public static string GetWindowTitle(LicensingModel licensingModel)
		{
			// The edition's localized name fills the title's edition placeholder.
			return Localizer.Instance.GetText("MainWindow.Title(edition)", Localizer.Instance.GetText(GetLicenseDisplayNameKey(licensingModel)));
		}

		public static string GetAdvertisementUrl(string advertisementId)
		{
			// The id is escaped as URI data, so "a b" becomes "a%20b"; the base URL ends in a
			// slash, so the parts join directly.
			return OnlineServicesURL + "advertisements/" + Uri.EscapeDataString(advertisementId);
		}

		/// <summary>
		/// This brand prints on any printer.
		/// </summary>
		public static bool IsPrinterAllowed(string driverName)
		{
			return true;
		}
	}
}

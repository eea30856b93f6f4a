/*
 * Serves as the view model behind the main editor window: it opens, imports, saves, exports,
 * closes and prints card designs, and it runs the startup license, update, crash-report and
 * usage-metrics checks. The constructor builds the shared services, validates the license and
 * routes the result into one of two startup handlers; whichever finishes the dialogs unhooks both
 * and calls PostLicenseValidation, which starts the update and crash-report checks on worker
 * tasks. Commands edit OpenDesigns and SelectedDesign. Settings changes, culture changes and
 * changes on the selected design are forwarded as property-change notifications so that bound menu
 * text and enabled states recompute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Xml.Linq;
using BMOnlineServices;
using BMOnlineServices.Resources;
using BadgeMakerDesign;
using BadgeMakerDesign.EditorState;
using BadgeMakerDesign.Printing;
using BadgeMakerDesignUI.Branding;
using BadgeMakerDesignUI.Views;
using BadgeMakerDesignUI.Windows;
using BadgeMakerDesignUI.Windows.Importing;
using BadgeMakerDesignUI.Windows.Printing;
using BadgeMakerShared;
using BadgeMakerShared.Util;
using BadgeMakerShared.Views.Licensing;
using CardPrinting;
using Common;
using Common.Extensions;
using Design;
using Localization;
using Metrics;
using MVVM;
using Licensing;
using Logging;
using Microsoft.Win32;
using MessageBox = BadgeMakerShared.MessageBox;
using MessageBoxResult = BadgeMakerShared.MessageBoxResult;

namespace BadgeMakerDesignUI
{
	internal class MainWindowViewModel : ViewModelBase, IWindowViewModel
	{
		/// <summary>
		/// Holds one view model per open design tab; commands add to it through
		/// RegisterCardDesignProjectVM and remove from it only in CloseDesignCommand.
		/// </summary>
		private ObservableCollection<CardDesignProjectViewModel> _openDesigns = new ObservableCollection<CardDesignProjectViewModel>();
		/// <summary>
		/// Only the selected design has this class subscribed to its PropertyChanged, so layer and
		/// document availability flags follow the visible tab alone.
		/// </summary>
		private CardDesignProjectViewModel _selectedDesign;
		private Settings _settings;
		/// <summary>
		/// Replaced as a whole when the projects folder setting changes; each dialog receives
		/// whichever store is current when it is created.
		/// </summary>
		private ICardDesignProjectStore _cardDesignProjectStore;
		/// <summary>
		/// Set only while ShowLicenseWindow has a license dialog open, so that validation events
		/// raised from inside that dialog do not open a second license window.
		/// </summary>
		private bool _licenseWindowIsVisible;

		/// <summary>
		/// Recomputed when LicensingModel is announced, which LicensingModel_LicenseValid does
		/// after each later successful validation.
		/// </summary>
		[DependsOnProperty(nameof(LicensingModel))]
		public string WindowTitle => Brand.GetWindowTitle(LicensingModel);
		public event Action<bool> WindowCloseRequested;
		public event Action<Window> DialogWindowRequested;

		public ObservableCollection<CardDesignProjectViewModel> OpenDesigns
		{
			get { return _openDesigns; }
			// Replacing the collection instance is announced, but items added to or removed from
			// the current collection are reported by the collection itself.
			set
			{
				_openDesigns = value;
				RaisePropertyChanged("OpenDesigns");
			}
		}

		public CardDesignProjectViewModel SelectedDesign
		{
			get { return _selectedDesign; }
			set
			{
				// The old design is unhooked first so that a closed or deselected design can no
				// longer raise the flags of this window.
				if (_selectedDesign != null)
				{
					_selectedDesign.PropertyChanged -= SelectedDesign_PropertyChanged;
				}
				_selectedDesign = value;
				if (_selectedDesign != null)
				{
					_selectedDesign.PropertyChanged += SelectedDesign_PropertyChanged;
					// If the editor is showing a digital document or wallet pass view that the
					// newly selected design does not have, the editor falls back to the front side
					// only, so it never shows a view the design lacks.
					if (EditorState.IsDigitalDocumentVisible && !SelectedDesign.HasDigitalDocumentView
					    || EditorState.IsWalletPassVisible && !SelectedDesign.HasWalletPass)
					{
						EditorState.EditorVisibility = EditorVisibility.FrontOnly;
					}
				}
				RaisePropertyChanged("SelectedDesign");
			}
		}

		private ILogger Logger { get; }
		private IMetrics Metrics { get; }
		private LicensingModel LicensingModel { get; }
		private OnlineServiceConnection OnlineServiceConnection { get; }
		private ResourceManager ResourceManager { get; }

		/// <summary>
		/// The DependsOnProperty attributes let a change of SelectedDesign also refresh these
		/// derived flags; changes made inside the selected design arrive through
		/// SelectedDesign_PropertyChanged instead.
		/// </summary>
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool HasSelectedDesign => SelectedDesign != null;
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool IsSpecialLayerAvailable => HasSelectedDesign && SelectedDesign.HasSpecialLayerAvailable;
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool IsOverlayLayerAvailable => HasSelectedDesign && SelectedDesign.HasOverlayLayerAvailable;
		[DependsOnProperty(nameof(IsSpecialLayerAvailable), nameof(IsOverlayLayerAvailable))]
		public bool HasSpecialOrOverlayLayer => IsSpecialLayerAvailable || IsOverlayLayerAvailable;
		public bool IsOverlayLayerSupported => Brand.IsOverlayLayerSupported;

		public string QuickPrintCardText
		{
			get
			{
				string printerName = Settings.Default.LastUsedPrinterName;
				// Before any printer has been chosen, the menu header shows "..." in place of a
				// printer name.
				if (string.IsNullOrEmpty(printerName))
				{
					printerName = "...";
				}
				return Localizer.Instance.GetText("Menu.QuickPrintCardMenuHeader(printerName)", printerName);
			}
		}

		public bool IsCardDesignPanelVisible => _settings.IsCardDesignPanelVisible;
		public bool IsElementPropertiesPanelVisible => _settings.IsElementPropertiesPanelVisible;
		public EditorStateViewModel EditorState { get; }
		public bool IsPrintFeatureEnabled => Brand.IsPrintFeatureEnabled;

		/// <summary>
		/// The toolbar print button is hidden whenever the basic-edition feature is licensed, and
		/// it is also hidden when the brand turns printing off; a null licensing model counts as
		/// not licensed.
		/// </summary>
		[DependsOnProperty(nameof(IsPrintFeatureEnabled), nameof(LicensingModel))]
		public bool IsToolbarPrintButtonVisible =>
			IsPrintFeatureEnabled && !(LicensingModel?.IsFeatureEnabled(LicensingModel.LicensedFeatures.BasicEdition) ?? false);

		[DependsOnProperty(nameof(SelectedDesign))]
		public bool IsDigitalDocumentEnabled => Brand.IsDigitalDocumentEnabled && HasSelectedDesign && SelectedDesign.HasDigitalDocumentView;
		/// <summary>
		/// Wallet pass availability is gated by the same brand switch as the digital document, not
		/// by a switch of its own.
		/// </summary>
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool IsWalletPassEnabled => Brand.IsDigitalDocumentEnabled && HasSelectedDesign && SelectedDesign.HasWalletPass;

		public bool IsOnlineStoreEnabled => Brand.IsOnlineStoreEnabled;
		public bool HasDigitalIdFunctionality => Brand.IsDigitalDocumentEnabled;

		public MainWindowViewModel()
		{
			// Application.Current is cast with as, so when it is not this App type the logger and
			// metrics fall back to instances created here.
			App app = Application.Current as App;

			Logger = app?.Logger ?? Logging.Logger.GetLogger("design_logger");
			Metrics = app?.Metrics ?? new ApplicationInsightsMetrics(Brand.MetricsInstrumentationKey, Brand.GetFilePath(FilePath.UserMetricsID, PathHistory.Current), OSUtil.GetOperatingSystemFullName(), true);

			_settings = Settings.Default;

			// The store reads projects from the configured folder and is given the fonts cache
			// folder as well.
			_cardDesignProjectStore = new LocalCardDesignProjectStore(_settings.ProjectsFolder, Brand.GetFolderPath(FolderPath.FontsCacheFolder, PathHistory.Current), Logger);

			EditorState = new EditorStateViewModel(_settings, Logger);

			string licenseFilePath = Brand.GetFilePath(FilePath.LicenseKey, PathHistory.Current);
			// Migration must come before the licensing model is created, because the model is
			// given licenseFilePath and reads the license from there.
			if (Brand.CanMigrateDataFromOldBadgeMakerLocations)
			{
				MigrateOldLicenseFile(licenseFilePath);
			}

			LicensingModel = new LicensingModel(
				Settings.Default.LicenseProxySettings,
				LicensingModel.LicensedFeatures.DesktopEdition,
				Brand.LicenseValidationServerURL,
				licenseFilePath,
				Brand.LicenseValidationKey,
				Logger);

			string onlineServicesUrl = Brand.OnlineServicesURL;
			// An override URL from the settings is used only in a test environment and only when
			// it is non-null; otherwise the brand URL is used.
			if (Brand.IsTestEnvironment)
			{
				// If there is a specific service url specified, use it
				if (_settings.OnlineServicesURL != null)
				{
					onlineServicesUrl = _settings.OnlineServicesURL;
				}
			}
			Logger.Info($"Using online services url: '{onlineServicesUrl}'.");
			OnlineServiceConnection = new OnlineServiceConnection(new Uri(onlineServicesUrl), new Uri(Brand.DynamicResourceDownloadURL), Logger);

			ResourceManager = new ResourceManager(Brand.GetFilePath(FilePath.CachedResourceData, PathHistory.Current), Logger);
			// Cached resources are seeded from an embedded XML file whose resource name is built
			// from the namespace and the brand folder, and are then refreshed online without
			// waiting for the result.
			ResourceManager.LoadCachedResources(
				$@"{nameof(BadgeMakerDesignUI)}.Branding.{Brand.EmbeddedResourceFolderName}.default_resources.xml");
			ResourceManager.CheckForOnlineUpdatesAsync(OnlineServiceConnection);

			// The startup handlers are attached before validation begins, so a result raised by
			// either validation call reaches them; each handler detaches both once it has
			// finished.
			LicensingModel.LicenseValid += LicensingModel_LicenseValid_Startup;
			LicensingModel.LicenseInvalid += LicensingModel_LicenseInvalid_Startup;
			LicensingModel.LicenseExpired += LicensingModel_LicenseExpired;

			if (LicensingModel.HasLicense())
			{
				if (LicensingModel.GetRegistrationType() == LicensingModel.RegistrationType.Online)
				{
					LicensingModel.ValidateLicenseOnline();
				}
				else
				{
					LicensingModel.ValidateLicenseOffline();
				}
			}
			else
			{
				// With no license file at all, the invalid handler is called directly;
				// UnknownLicense matches none of its specific cases, so it lands on the
				// license-key entry step.
				LicensingModel_LicenseInvalid_Startup(LicensingModel.Status.UnknownLicense);
			}

			_settings.PropertyChanged += Settings_PropertyChanged;
			Localizer.Instance.CultureChanged += Localizer_CultureChanged;

			// Metrics consent is settled before the startup event is sent, so Metrics.IsEnabled
			// already reflects the user's choice when StartUp_Designer is recorded.
			InitializeMetrics();
			string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			string edition = Brand.GetLicenseDisplayNameKey(LicensingModel);
			Metrics.Event("StartUp_Designer", new Dictionary<string, object>
			                                  {
			                                  	{ "Language", Settings.Default.UILanguage.EnglishName }, { "Version", version }, { "Edition", edition },
			                                  	{ "IsEvaluation", LicensingModel.IsEvaluationLicense() },
			                                  	{ "IsCardDesignPanelVisible", IsCardDesignPanelVisible }, { "IsElementPropertiesPanelVisible", IsElementPropertiesPanelVisible },
			                                  });

			// A design name handed to the application at launch is opened only after licensing and
			// metrics have been set up.
			if (app?.OpenCardDesignName != null)
			{
				OpenCardDesign(app.OpenCardDesignName);
			}
		}

		private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// The projects folder is captured when the store is built, so a new folder needs a
				// new store before later open, save or export calls can use it.
				case nameof(Settings.ProjectsFolder):
					// Create a new card design project store with the updated projects folder
					_cardDesignProjectStore = new LocalCardDesignProjectStore(
						_settings.ProjectsFolder,
						Brand.GetFolderPath(FolderPath.FontsCacheFolder, PathHistory.Current),
						Logger);
					break;
				case nameof(Settings.IsCardDesignPanelVisible):
					RaisePropertyChanged(nameof(IsCardDesignPanelVisible));
					break;
				case nameof(Settings.IsElementPropertiesPanelVisible):
					RaisePropertyChanged(nameof(IsElementPropertiesPanelVisible));
					break;
				// A new last-used printer changes the quick-print menu header, which reads that
				// setting directly.
				case nameof(Settings.LastUsedPrinterName):
					RaisePropertyChanged(nameof(QuickPrintCardText));
					break;
			}
		}

		private void SelectedDesign_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Property names from the selected design are translated into the names of this
			// window's derived flags; other names are ignored.
			switch (e.PropertyName)
			{
				case nameof(CardDesignProjectViewModel.HasSpecialLayerAvailable):
					RaisePropertyChanged(nameof(IsSpecialLayerAvailable));
					break;
				case nameof(CardDesignProjectViewModel.HasOverlayLayerAvailable):
					RaisePropertyChanged(nameof(IsOverlayLayerAvailable));
					break;
				case nameof(CardDesignProjectViewModel.HasDigitalDocumentView):
					RaisePropertyChanged(nameof(IsDigitalDocumentEnabled));
					break;
				case nameof(CardDesignProjectViewModel.HasWalletPass):
					RaisePropertyChanged(nameof(IsWalletPassEnabled));
					break;
			}
		}

		private void Localizer_CultureChanged(ILocalizer sender, CultureInfo newCulture)
		{
			// The quick-print header is localized text, so it must be fetched again in the new
			// culture.
			RaisePropertyChanged(nameof(QuickPrintCardText));
		}

		private void LicensingModel_LicenseValid_Startup()
		{
			Logger.Info("License validated");
			// While a license dialog is open, validation done inside it is handled by that dialog;
			// this handler stays attached and runs again only for later results.
			if (_licenseWindowIsVisible)
			{
				return;
			}

			// A valid license that lacks the desktop-edition feature still needs a new key;
			// closing the dialog without validating a key shuts the application down with exit
			// code -1.
			if (!LicensingModel.IsFeatureEnabled(LicensingModel.LicensedFeatures.DesktopEdition))
			{
				if (!ShowLicenseWindow(LicenseWindowStep.EnterLicenseKey))
				{
					Application.Current.Shutdown(-1);
					return;
				}
			}
			else if (LicensingModel.IsEvaluationLicense())
			{
				// Evaluation and near-expiry notices are informational, so their dialog result is
				// ignored and startup continues either way.
				ShowLicenseWindow(LicenseWindowStep.EvaluationLicense);
			}
			else if (LicensingModel.HasExpirationDate())
			{
				// Example: an expiration date 10 days away gives TotalDays 10, which is below 14,
				// so the about-to-expire step is shown; 20 days away shows nothing.
				if (LicensingModel.GetExpirationDate().Subtract(System.DateTime.Now).TotalDays < 14)
				{
					ShowLicenseWindow(LicenseWindowStep.AboutToExpireLicense);
				}
			}

			// Both startup handlers are detached here so that later validations (for example from
			// the license information window) do not repeat the startup dialogs.
			LicensingModel.LicenseValid -= LicensingModel_LicenseValid_Startup;
			LicensingModel.LicenseInvalid -= LicensingModel_LicenseInvalid_Startup;
			PostLicenseValidation();
		}

		private void LicensingModel_LicenseInvalid_Startup(LicensingModel.Status status)
		{
			Logger.Info("License invalid: {0}.", status);
			if (_licenseWindowIsVisible)
			{
				return;
			}

			// Each failure status maps to a license dialog step; in every branch, a dialog that
			// ends without a validated license, or a Cancel on the connection prompt, shuts the
			// application down.
			if (status == LicensingModel.Status.OnlineCheckNotPerformed)
			{
				// Retry here does not repeat the online check directly; it opens the license-key
				// step, where the user can validate again.
				if (MessageBox.Show(
					        Localizer.Instance.GetText("License.InternetConnectionRequiredMessage"),
					        Localizer.Instance.GetText("License.InternetConnectionRequiredCaption"),
					        MessageBoxButtons.RetryCancel)
				    == MessageBoxResult.Retry)
				{
					if (!ShowLicenseWindow(LicenseWindowStep.EnterLicenseKey))
					{
						Application.Current.Shutdown(-1);
						return;
					}
				}
				else
				{
					Application.Current.Shutdown(-1);
					return;
				}
			}
			else if (status == LicensingModel.Status.EvaluationLicenseExpired)
			{
				if (!ShowLicenseWindow(LicenseWindowStep.EvaluationLicense))
				{
					Application.Current.Shutdown(-1);
					return;
				}
			}
			else if (status == LicensingModel.Status.LicenseExpired)
			{
				if (!ShowLicenseWindow(LicenseWindowStep.AboutToExpireLicense))
				{
					Application.Current.Shutdown(-1);
					return;
				}
			}
			else
			{
				if (!ShowLicenseWindow(LicenseWindowStep.EnterLicenseKey))
				{
					Application.Current.Shutdown(-1);
					return;
				}
			}

			// Reached only after some dialog validated the license, so the same post-validation
			// work as the valid path follows.
			LicensingModel.LicenseValid -= LicensingModel_LicenseValid_Startup;
			LicensingModel.LicenseInvalid -= LicensingModel_LicenseInvalid_Startup;
			PostLicenseValidation();
		}

		private void LicensingModel_LicenseValid()
		{
			// Announcing LicensingModel makes every member marked
			// DependsOnProperty(LicensingModel) recompute, such as the window title, the toolbar
			// print button and CanOpenBadgeMakerIdentityCommand.
			RaisePropertyChanged(nameof(LicensingModel));
		}

		/// <summary>
		/// Attached for the whole lifetime of the view model, unlike the startup handlers, so
		/// expiry can end the session at any time.
		/// </summary>
		private void LicensingModel_LicenseExpired()
		{
			Logger.Info("License has expired.");

			// Anything other than Retry closes the application; Retry opens the license-key step,
			// and leaving that without a validated key also closes it.
			if (MessageBox.Show(
				Localizer.Instance.GetText("License.GracePeriodExpiredMessage"),
				Localizer.Instance.GetText("License.GracePeriodExpiredCaption"),
				MessageBoxButtons.RetryCancel) != MessageBoxResult.Retry)
			{
				Application.Current.Shutdown(-1);
			}
			else
			{
				if (!ShowLicenseWindow(LicenseWindowStep.EnterLicenseKey))
				{
					Application.Current.Shutdown(-1);
				}
			}
		}

		/// <summary>
		/// Returns whether the dialog ended with a validated license; the finally block clears the
		/// guard flag even when creating or showing the window throws.
		/// </summary>
		private bool ShowLicenseWindow(LicenseWindowStep step)
		{
			try
			{
				_licenseWindowIsVisible = true;
				using (LicenseWindowViewModel licenseVM = new LicenseWindowViewModel(
					LicensingModel,
					ResourceManager,
					Settings.Default.LicenseProxySettings,
					proxySettings =>
					{
						Settings.Default.LicenseProxySettings = proxySettings;
						Settings.Default.Save();
					},
					Brand.GetAdvertisementUrl,
					Brand.IsOfflineLicenseSupportEnabled,
					Logger,
					Metrics,
					step))
				{
					UI.CreateWindow<LicenseWindow>(licenseVM).ShowDialog();
					return licenseVM.LicenseIsValidated;
				}
			}
			finally
			{
				_licenseWindowIsVisible = false;
			}
		}

		private void MigrateOldLicenseFile(string licenseFilePath)
		{
			string licenseFolderPath = Path.GetDirectoryName(licenseFilePath);
			// A new folder is created with a full-control rule for the authenticated-users group,
			// so ordinary accounts can later write the license file into it.
			if (!Directory.Exists(licenseFolderPath))
			{
				// Grant write access to the license folder so that the license file can be accessed
				// without administrator rights.
				SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null); // Security group accessible by any user
				DirectorySecurity dirSecurity = new DirectorySecurity();
				dirSecurity.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));

				Directory.CreateDirectory(licenseFolderPath, dirSecurity);
			}

			// Migrate license file from pre-1.4.5 if available and in use.
			string oldStyleLicenseFilePath = Brand.GetFilePath(FilePath.LicenseKey, PathHistory.Pre_1_4_5);
			// The license from the older path is moved only when no license exists yet at the
			// current path, so an existing current license is never overwritten.
			if (File.Exists(oldStyleLicenseFilePath) && !File.Exists(licenseFilePath))
			{
				File.Move(oldStyleLicenseFilePath, licenseFilePath);
			}
		}

		/// <summary>
		/// Returns the printer's full name, its driver name and its device settings; a tuple of
		/// three nulls means printing should stop, which PrintCard checks for.
		/// </summary>
		private (string printerName, string driverName, Devmode printerDefaultSettings) GetPrinterSettings(bool usePreviousPrinter)
		{
			// Quick print reuses the saved printer; if that printer cannot be found or its driver
			// is not allowed, the code falls through to the normal print dialog below.
			if (usePreviousPrinter && !string.IsNullOrEmpty(Settings.Default.LastUsedPrinterName))
			{
				// Quick print with the previously used printer
				try
				{
					string serverName = null;
					// Example: "\\host1\Printer-A" becomes "host1\Printer-A" after Substring(2),
					// Split gives "host1" first, and the server name becomes "\\host1"; a local
					// name leaves serverName null.
					if (Settings.Default.LastUsedPrinterName.StartsWith(@"\\"))
					{
						// extract hostname, eg. "\\HOSTNAME\Printer-Name"
						string[] parts = Settings.Default.LastUsedPrinterName.Substring(2).Split('\\');
						serverName = @"\\" + parts[0];
					}

					using (PrintServer printServer = new PrintServer(serverName))
					{
						PrintQueue printQueue = printServer.GetPrintQueue(Settings.Default.LastUsedPrinterName);
						if (printQueue != null && Brand.IsPrinterAllowed(printQueue.QueueDriver.Name))
						{
							try
							{
								Logger.Info($"Obtaining user default printer settings for '{Settings.Default.LastUsedPrinterName}'.");
								// Per-user defaults are tried first; if reading them throws, the
								// global defaults of the queue are tried, and only when both fail
								// is the user told and printing stopped.
								Devmode printerSettings = Devmode.GetUserDefaultSettings(printQueue.FullName);
								return (printQueue.FullName, printQueue.QueueDriver.Name, printerSettings);
							}
							catch (Exception ex)
							{
								try
								{
									Logger.Warning($"Failed to obtain user default printer settings, trying global default settings for '{Settings.Default.LastUsedPrinterName}':", ex);
									Devmode printerSettings = Devmode.GetGlobalDefaultSettings(printQueue.FullName);
									return (printQueue.FullName, printQueue.QueueDriver.Name, printerSettings);
								}
								catch (Exception ex2)
								{
									Logger.Warning($"Failed to obtain printer settings for '{printQueue.FullName}':", ex2);
									MessageBox.Show(Localizer.Instance.GetText("PrintCard.FailedToObtainUserPrinterSettings"), Localizer.Instance.GetText("Common.Error"), MessageBoxButtons.Close);
									return (null, null, null);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Warning($"Failed to obtain print queue for '{Settings.Default.LastUsedPrinterName}':", ex);
					ExceptionReportBox.Show(
						Localizer.Instance.GetText("PrintCard.FailedToObtainPrintQueue(printerName)", Settings.Default.LastUsedPrinterName),
						ex,
						Metrics,
						new Dictionary<string, object>
						{
							{ "PrinterName", Settings.Default.LastUsedPrinterName }
						});
					return (null, null, null);
				}
			}

			// The dialog offers no page range choice and starts in landscape orientation.
			PrintDialog printDialog = new PrintDialog()
			{
				PageRangeSelection = PageRangeSelection.AllPages,
				UserPageRangeEnabled = false,
				PrintTicket =
					{
						PageOrientation = PageOrientation.Landscape,
					},
			};

			if (printDialog.ShowDialog() != true)
			{
				return (null, null, null);
			}

			// Driver names not allowed by the brand are refused even when chosen in the dialog,
			// with a locked-printer warning.
			if (!Brand.IsPrinterAllowed(printDialog.PrintQueue.QueueDriver.Name))
			{
				MessageBox.Show(Localizer.Instance.GetText("License.PrinterLocked"), Localizer.Instance.GetText("Common.Warning"), MessageBoxButtons.Close);
				return (null, null, null);
			}

			PrintQueue printer = printDialog.PrintQueue;
			// The ticket chosen in the dialog is turned into device settings based on the user
			// defaults, and the same settings are both saved and returned.
			Devmode printerDefaultSettings = Devmode.FromPrintTicket(printer, printDialog.PrintTicket, BaseDevModeType.UserDefault);
			try
			{
				// Saving the chosen printer is what makes later quick prints skip the dialog; a
				// failure here is only logged and the chosen printer is still used.
				Settings.Default.LastUsedPrinterName = printer.FullName;
				Settings.Default.Save();

				if (!Devmode.SaveUserDefaultSettings(printer.FullName, printerDefaultSettings))
				{
					Logger.Warning("Failed to save per-user default printer settings.");
				}
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to save printer selection:", ex);
			}
			return (printer.FullName, printer.QueueDriver.Name, printerDefaultSettings);
		}

		private void PrintCard(bool usePreviousPrinter)
		{
			try
			{
				// Checks run in order: brand print switch, a license with the new-editions feature
				// (otherwise an advertisement is shown), printer selection, the print card dialog,
				// and the worker's error check.
				if (!IsPrintFeatureEnabled)
				{
					return;
				}

				if (!LicensingModel.IsFeatureEnabled(LicensingModel.LicensedFeatures.NewEditions))
				{
					AdvertisementBox.Show(ResourceManager.GetAdvertisement("design_print"), LicensingModel, Metrics, Brand.GetAdvertisementUrl);
					return;
				}

				// Show a printer selection dialog
				(string printerName, string driverName, Devmode printerSettings) = GetPrinterSettings(usePreviousPrinter);
				if (string.IsNullOrEmpty(printerName) ||
				    string.IsNullOrEmpty(driverName) ||
				    printerSettings == null)
				{
					return;
				}

				PrintCardWindowViewModel printCardVM =
					new PrintCardWindowViewModel(SelectedDesign.CardDesignProject.CardDesignState.CardDesign, printerName, Logger);

				// Override print dialog settings
				printCardVM.Copies = printerSettings.Copies;

				// Show the print card dialog
				if (UI.CreateWindow<PrintCardWindow>(printCardVM).ShowDialog() != true)
				{
					return;
				}

				// The evaluation flag and the brand watermark image, which may be null, are passed
				// to the worker along with the jobs.
				var printJobs = printCardVM.CreatePrintJobs();
				var worker = new PrinterWorker(
					printerName,
					driverName,
					ImplementationKind.PrintTicket,
					printerSettings,
					printJobs,
					SelectedDesign.CardDesignProject,
					Logger,
					LicensingModel.IsEvaluationLicense(),
					GetCustomWatermarkImageData());

				// Check for possible errors before actually showing the print progress window
				PrinterWorkerErrorState printError = worker.CheckForErrors(printJobs);
				if (printError.HasError)
				{
					ShowPrinterWorkerErrorState(printError);
					Logger.Warning("Failed to print selected records due to settings or driver issues");
					return;
				}

				using (PrintProgressWindowViewModel printProgressVM = new PrintProgressWindowViewModel(worker, Metrics))
				{
					UI.CreateWindow<PrintProgressWindow>(printProgressVM).ShowDialog();
				}
			}
			catch (Exception ex)
			{
				// Any exception in the steps above is shown to the user with its type name and
				// message, rather than ending the application.
				Logger.Warning("A problem occurred while trying to print:", ex);
				MessageBox.Show(new[] { Localizer.Instance.GetText("PrintCard.ProblemWhileTryingToPrint"), ex.GetType().Name, ex.Message }, Localizer.Instance.GetText("Common.Error"), MessageBoxButtons.Close);
			}
		}

		private void ShowPrinterWorkerErrorState(PrinterWorkerErrorState errorState)
		{
			// Spooling is checked first and, when it is required, no driver message is shown even
			// if the driver state is also bad.
			if (errorState.RequiresSpoolingDisabled)
			{
				Logger.Warning($"Spooling must be disabled for '{errorState.PrinterName}'.");
				MessageBox.Show(Localizer.Instance.GetText("Printing.PrinterSpoolingEnabled(printerName)", errorState.PrinterName), Localizer.Instance.GetText("Common.Error"), MessageBoxButtons.Close);
			}
			else if (errorState.PrinterDriverState.State != DriverState.OK)
			{
				string error = "";
				// Only the first listed DLL is named in the message; when the list is empty, a
				// placeholder with path "?" is used.
				DriverDllInfo dllInfo = errorState.PrinterDriverState.Dlls.FirstOrDefault() ?? new DriverDllInfo("?");
				if (errorState.PrinterDriverState.State == DriverState.MissingDll)
				{
					error = Localizer.Instance.GetText("Printing.DriverState.MissingDll(dllName)", Path.GetFileName(dllInfo.Path));
				}
				else if (errorState.PrinterDriverState.State == DriverState.InvalidDllVersion)
				{
					error = Localizer.Instance.GetText("Printing.DriverState.InvalidDllVersion(dllName,requiredVersion)", Path.GetFileName(dllInfo.Path), dllInfo.MinimumVersion);
				}
				else if (errorState.PrinterDriverState.State == DriverState.FailedToLoadDll)
				{
					error = Localizer.Instance.GetText("Printing.DriverState.FailedToLoadDll(dllPath)", dllInfo.Path);
				}
				else if (errorState.PrinterDriverState.State == DriverState.InvalidTargetMachineForDll)
				{
					// The message key includes the process bitness, so a 64-bit process reads the
					// "InvalidTargetMachine.64Bits" text and a 32-bit process the "32Bits" one.
					int bitness = Environment.Is64BitProcess ? 64 : 32;
					error = Localizer.Instance.GetText($"Printing.DriverState.InvalidTargetMachine.{bitness}Bits(dllName)", Path.GetFileName(dllInfo.Path));
				}
				// A driver state not matched above keeps the empty message text, while the log
				// still records the state, the DLLs with their minimum versions and the Windows
				// error code.
				Logger.Warning("Driver check failed for '{0}': {1}, [{2}], {3}",
					errorState.PrinterName,
					errorState.PrinterDriverState.State,
					string.Join(", ", errorState.PrinterDriverState.Dlls.Select(dll => $"{dll.Path} ({dll.MinimumVersion})")),
					errorState.PrinterDriverState.WindowsErrorCode);
				MessageBox.Show(error, Localizer.Instance.GetText("Common.Error"), MessageBoxButtons.Close);
			}
		}

		private void PostLicenseValidation()
		{
			if (LicensingModel != null)
			{
				// From here on, each successful validation refreshes the license-dependent
				// bindings through LicensingModel_LicenseValid.
				LicensingModel.LicenseValid += LicensingModel_LicenseValid;
			}

			// Both checks run on thread-pool tasks, so the caller continues without waiting for
			// them.
			CheckForUpdatesAsync();
			CheckForCrashReportAsync();
		}

		private void CheckForUpdatesAsync()
		{
			Task.Run(() =>
			{
				string updaterExecutableFilePath = Brand.GetFilePath(FilePath.UpdaterExecutable, PathHistory.Current);
				if (Updater.HasUpdatesAvailable(updaterExecutableFilePath, Logger))
				{
					if (MessageBox.Show(
						    Localizer.Instance.GetText("Update.DoYouWantToUpgrade"),
						    Localizer.Instance.GetText("Update.UpdateAvailable"),
						    MessageBoxButtons.RetryCancel) == MessageBoxResult.Retry)
					{
						// Choosing Retry on the update prompt starts the download and install; any
						// other answer skips the update.
						Updater.DownloadAndInstallUpdates(updaterExecutableFilePath, Logger);
					}
				}
			});
		}

		private void CheckForCrashReportAsync()
		{
			Task.Run(() =>
			{
				string crashReportPath = Brand.GetFilePath(FilePath.CrashReport, PathHistory.Current);
				if (File.Exists(crashReportPath))
				{
					try
					{
						Exception ex;
						using (FileStream stream = File.OpenRead(crashReportPath))
						{
							// The binder limits which types the saved report may contain; a type
							// outside that list raises SerializationException and ends up in the
							// catch below.
							BinaryFormatter serializer = new BinaryFormatter { Binder = new CrashReportBinder() };
							ex = serializer.Deserialize(stream) as Exception;
						}
						if (ex != null)
						{
							// If the crash dialog returns true, that answer is saved as consent to
							// share usage metrics.
							if (ExceptionReportBox.ShowCrash(ex, Metrics))
							{
								SaveMetricsPreferences(true);
							}
						}

						// The report is deleted after it has been shown, so each crash is offered
						// only once.
						File.Delete(crashReportPath);
					}
					catch (Exception ex)
					{
						Logger.Warning("Failed to read crash report: ", ex);
						try
						{
							// A report that cannot be read is also deleted, so the same failure is
							// not hit at every start.
							File.Delete(crashReportPath);
						}
						catch (Exception ex2)
						{
							Logger.Warning("Failed to remove corrupt crash report: ", ex2);
						}
					}
				}
			});
		}

		private void ShowStartupMessage()
		{
			// Invoked on the dispatcher because the dialog must be created on the UI thread.
			Application.Current.Dispatcher.Invoke(() =>
			{
				// Show internal alert
				Advertisement startupMessage = ResourceManager.GetAdvertisement("bmd_startup");
				if (startupMessage != null && startupMessage.ImageData != null)
				{
					// Only a message newer than the stored timestamp is shown; saving that
					// timestamp after "do not show again" hides this message but not later
					// updates.
					if (startupMessage.LastUpdateTimestamp > _settings.StartupMessageTimestamp)
					{
						var newsBox = new NewsBox(startupMessage);
						newsBox.ShowDialog();
						if (newsBox.DoNotShowAgain)
						{
							_settings.StartupMessageTimestamp = startupMessage.LastUpdateTimestamp;
							try
							{
								_settings.Save();
							}
							catch (Exception ex)
							{
								Logger.Warning("Failed to save settings:", ex);
							}
						}
					}
				}
			});
		}

		/// <summary>
		/// Returns false to keep the window open; this happens when the user cancels or any save
		/// fails, and answering No closes without saving.
		/// </summary>
		public bool OnWindowClose()
		{
			// The query is lazy, so it is evaluated again for the message list and for the save
			// loop.
			var unsavedDesigns = OpenDesigns.Where(projectVM => projectVM.HasUnsavedChanges);
			if (unsavedDesigns.Any())
			{
				// Ask if the user wants to save the changes of all designs with unsaved changes
				MessageBoxResult result = MessageBox.Show(new[] { Localizer.Instance.GetText("CloseDesign.SaveChangesForMultipleDesigns"), string.Join("\n", unsavedDesigns.Select(projectVM => "- " + projectVM.CardDesignName)) }, Localizer.Instance.GetText("CloseDesign.CloseProjectWindowTitle"), MessageBoxButtons.YesNoCancel);
				if (result == MessageBoxResult.Cancel)
				{
					return false;
				}

				if (result == MessageBoxResult.Yes)
				{
					foreach (CardDesignProjectViewModel cardDesignProjectVM in unsavedDesigns)
					{
						// Saving stops at the first failure; designs saved before it stay saved,
						// and the window stays open.
						if (!SaveCardDesign(cardDesignProjectVM))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		[Command]
		public void UIReadyCommand()
		{
			ShowStartupMessage();
		}

		[Command]
		public void NewCardDesignCommand()
		{
			NewCardDesignProjectWindowViewModel vm =
				new NewCardDesignProjectWindowViewModel(_cardDesignProjectStore, _settings, Logger, Metrics);
			Nullable<bool> dialogResult = UI.CreateWindow<NewCardDesignProjectWindow>(vm).ShowDialog();
			if (dialogResult == true)
			{
				ICardDesignProject cardDesignProject = vm.CreatedCardDesignProject;
				// The new design becomes the selected tab right away, which also hooks its change
				// notifications.
				SelectedDesign = RegisterCardDesignProjectVM(cardDesignProject);

				CardDesignState cardDesignState = cardDesignProject.CardDesignState;
				// Example: a single-sided card without a magnetic stripe opens on the front only;
				// a double-sided card, or one with a stripe, shows front and back.
				EditorState.EditorVisibility = cardDesignState.IsSingleSided && !cardDesignState.HasMagstripe ? EditorVisibility.FrontOnly : EditorVisibility.FrontAndBack;
				var frontDocumentLayers = cardDesignState.FrontDocument.Layers.Select(layer => layer.Type).ToArray();
				var backDocumentLayers = cardDesignState.BackDocument.Layers.Select(layer => layer.Type).ToArray();

				Metrics.Event("CreateDesign", new Dictionary<string, object>
				                              {
				                              	{ "SizePreset", vm.SelectedCardSizePreset.ID }, { "CardHeight", vm.CardHeight }, { "CardWidth", vm.CardWidth },
				                              	{ "MeasurementUnit", vm.SelectedMeasurementUnit.ID }, { "FrontLayers", string.Join(",", frontDocumentLayers) },
				                              	{ "BackLayers", string.Join(",", backDocumentLayers) }, { "IsSingleSided", cardDesignState.IsSingleSided },
				                              	{ "HasMagstripe", cardDesignState.HasMagstripe },
				                              });
			}
		}

		[Command]
		public void OpenCardDesignCommand()
		{
			OpenCardDesignProjectWindowViewModel vm = new OpenCardDesignProjectWindowViewModel(_cardDesignProjectStore, Logger, Metrics);
			Nullable<bool> dialogResult = UI.CreateWindow<OpenCardDesignProjectWindow>(vm).ShowDialog();
			// A confirmed dialog with no design picked does nothing.
			if (dialogResult == true && vm.SelectedCardDesign != null)
			{
				string cardDesignName = vm.SelectedCardDesign.Name;
				OpenCardDesign(cardDesignName);
			}
		}

		[Command]
		public void ImportCardDesignCommand()
		{
			// All import commands share ImportDesign and differ only in the converter type passed
			// to it.
			ImportDesign(DesignConverterType.Archive);
		}

		[Command]
		public void ImportBadgeCreatorDesignCommand()
		{
			ImportDesign(DesignConverterType.BadgeCreator);
		}

		[Command]
		public void ImportCardStudioDesignCommand()
		{
			ImportDesign(DesignConverterType.CardStudio);
		}

		[Command]
		public void ImportIDPro7DesignCommand()
		{
			ImportDesign(DesignConverterType.IDPro7);
		}

		[Command]
		public void SaveCardDesignCommand()
		{
			CardDesignProjectViewModel cardDesignProjectVM = SelectedDesign;
			if (cardDesignProjectVM == null)
			{
				return;
			}

			// The bool result is not needed here because SaveCardDesign already reports failures
			// to the user.
			SaveCardDesign(cardDesignProjectVM);
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool CanSaveCardDesignCommand()
		{
			return SelectedDesign != null;
		}

		[Command]
		public void SaveCardDesignAsCommand()
		{
			CardDesignProjectViewModel cardDesignProjectVM = SelectedDesign;
			if (cardDesignProjectVM == null)
			{
				return;
			}

			try
			{
				SaveAsWindowViewModel windowVM = new SaveAsWindowViewModel(_cardDesignProjectStore, cardDesignProjectVM.CardDesignProject, Logger, Metrics);
				Nullable<bool> dialogResult = UI.CreateWindow<SaveAsWindow>(windowVM).ShowDialog();
				if (dialogResult == true)
				{
					// OnSave runs only when the dialog confirms.
					cardDesignProjectVM.OnSave();
				}
			}
			catch (Exception ex)
			{
				Logger.Warning($"Failed to save card design '{cardDesignProjectVM.CardDesignName}' under a different name:", ex);
				ExceptionReportBox.Show(Localizer.Instance.GetText("SaveCardDesign.SaveFailedMessageTitle"), ex, Metrics);
			}
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool CanSaveCardDesignAsCommand()
		{
			return SelectedDesign != null;
		}

		[Command]
		public void ExportCardDesignCommand()
		{
			if (SelectedDesign == null)
			{
				return;
			}

			string cardDesignName = SelectedDesign.CardDesignName;
			try
			{
				SaveFileDialog dialog = new SaveFileDialog()
				{
					Title = Localizer.Instance.GetText("ExportDesign.FileDialogTitle"),
					Filter = Localizer.Instance.GetText("ExportDesign.FileFilter"),
					InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
					AddExtension = true,
					FileName = cardDesignName
				};
				if (dialog.ShowDialog() == true)
				{
					// The packed design is copied into memory in full and then written to the
					// chosen file in one call.
					using (Stream cardDesignStream = _cardDesignProjectStore.PackCardDesign(cardDesignName))
					{
						using (var memoryStream = new MemoryStream())
						{
							cardDesignStream.CopyTo(memoryStream);
							File.WriteAllBytes(dialog.FileName, memoryStream.ToArray());
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to export card design: ", ex);
				// Store errors carry a code that selects a localized message key, such as
				// "ExportDesign.ProjectStoreError." followed by that code; any other exception
				// opens the exception report box.
				if (ex is ProjectStoreException psex)
				{
					MessageBox.Show(Localizer.Instance.GetText($"ExportDesign.ProjectStoreError.{psex.Error}"), Localizer.Instance.GetText("ExportDesign.ExportFailedMessageTitle"), MessageBoxButtons.Close);
				}
				else
				{
					ExceptionReportBox.Show(Localizer.Instance.GetText("ExportDesign.ExportFailedMessageTitle"), ex, Metrics);
				}
			}
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool CanExportCardDesignCommand()
		{
			return SelectedDesign != null;
		}

		[Command]
		public void ExitCommand()
		{
			// Only raises the request; the view decides how to close, and OnWindowClose can still
			// keep the window open.
			WindowCloseRequested?.Invoke(true);
		}

		[Command]
		public void OpenStoreCommand()
		{
			OpenOnlineStore();
		}

		[Command]
		public void OpenStoreMyItemsCommand()
		{
			OpenOnlineStore(true);
		}

		[Command]
		public void OpenSettingsWindowCommand()
		{
			UI.CreateWindow<SettingsWindow>(new SettingsWindowViewModel(_settings, Logger)).ShowDialog();
		}

		[Command]
		public void OpenImprovementProgramWindowCommand()
		{
			// Passing true shows the participation dialog even when a stored choice exists.
			InitializeMetrics(forceAskToParticipate: true);
		}

		[Command]
		public void ToggleCardDesignPanelCommand()
		{
			try
			{
				// Flipping the setting raises its change event, which Settings_PropertyChanged
				// forwards to the bound panel property; a failed save is only logged, and the
				// toggle still applies for this session.
				_settings.IsCardDesignPanelVisible = !_settings.IsCardDesignPanelVisible;
				_settings.Save();
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to save settings:", ex);
			}
		}

		[Command]
		public void ToggleElementPropertiesPanelCommand()
		{
			try
			{
				_settings.IsElementPropertiesPanelVisible = !_settings.IsElementPropertiesPanelVisible;
				_settings.Save();
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to save settings:", ex);
			}
		}

		[Command]
		public void ViewHelpCommand()
		{
			try
			{
				Process.Start(Brand.UserGuideURL);
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to open manual:", ex);
			}
		}

		[Command]
		public void ViewChangeLogCommand()
		{
			UI.CreateWindow<ChangeLogWindow>(new ChangeLogWindowViewModel(Logger)).ShowDialog();
		}

		[Command]
		public void ViewAboutBadgeMakerDesignCommand()
		{
			UI.CreateWindow<AboutWindow>(new AboutWindowViewModel()).ShowDialog();
		}

		[Command]
		public void ViewLicenseInformationCommand()
		{
			using (LicenseInformationWindowViewModel vm = new LicenseInformationWindowViewModel(
				LicensingModel,
				ResourceManager,
				Settings.Default.LicenseProxySettings,
				proxySettings =>
				{
					Settings.Default.LicenseProxySettings = proxySettings;
					Settings.Default.Save();
				},
				Brand.GetAdvertisementUrl,
				Brand.GetLicenseDisplayNameKey(LicensingModel),
				Brand.AreAddonsVisibleInLicenseInformation,
				Brand.IsOfflineLicenseSupportEnabled,
				Logger,
				Metrics))
			{
				UI.CreateWindow<LicenseInformationWindow>(vm).ShowDialog();
			}
		}

		[Command]
		public void CloseDesignCommand(CardDesignProjectViewModel cardDesignProjectVM)
		{
			if (cardDesignProjectVM.HasUnsavedChanges)
			{
				// Ask if the user really wants to close the design or if they want to save their changes first
				MessageBoxResult result = MessageBox.Show(Localizer.Instance.GetText("CloseDesign.SaveChanges(cardDesignName)", cardDesignProjectVM.CardDesignName), Localizer.Instance.GetText("CloseDesign.CloseProjectWindowTitle"), MessageBoxButtons.YesNoCancel);
				// Cancel, or a Yes whose save fails, leaves the design open and unchanged.
				if (result == MessageBoxResult.Cancel)
				{
					return;
				}

				if (result == MessageBoxResult.Yes && !SaveCardDesign(cardDesignProjectVM))
				{
					return;
				}
			}

			bool isSelectedDesign = (cardDesignProjectVM == SelectedDesign);
			// The index is taken before removal so a neighbouring tab can be chosen afterwards.
			int cardDesignIndex = OpenDesigns.FirstIndexOf(cardDesignProjectVM);

			// The close metrics event is recorded before the design view model is disposed, while
			// its project can still be read.
			Metrics.Event("CloseDesign", GetCardDesignProperties(cardDesignProjectVM.CardDesignProject));

			OpenDesigns.Remove(cardDesignProjectVM);
			cardDesignProjectVM.Dispose();
			if (isSelectedDesign)
			{
				// Example: closing the third of A, B, C, D leaves A, B, D and Skip(1) selects B,
				// the tab to the left; closing the first gives Skip(-1), which skips nothing and
				// selects the new first tab; closing the last open design gives null.
				SelectedDesign = OpenDesigns.Skip(cardDesignIndex - 1).FirstOrDefault();
			}
		}

		[Command]
		public void OpenBadgeMakerIdentityCommand()
		{
			BadgeMakerSoftware.Launch(Brand.GetFilePath(FilePath.DataManagerExecutable, PathHistory.Current), Logger);
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(LicensingModel))]
		public bool CanOpenBadgeMakerIdentityCommand()
		{
			// The companion program is offered only when the basic-edition feature is licensed and
			// its executable is installed.
			if (!LicensingModel.IsFeatureEnabled(LicensingModel.LicensedFeatures.BasicEdition))
			{
				return false;
			}
			return BadgeMakerSoftware.IsInstalled(Brand.GetFilePath(FilePath.DataManagerExecutable, PathHistory.Current));
		}

		[Command]
		public void PrintCardCommand()
		{
			// Regular print always shows the print dialog; quick print reuses the last printer.
			PrintCard(false);
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool CanPrintCardCommand()
		{
			return SelectedDesign != null;
		}

		[Command]
		public void QuickPrintCardCommand()
		{
			PrintCard(true);
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(SelectedDesign))]
		public bool CanQuickPrintCardCommand()
		{
			return SelectedDesign != null;
		}

		private void ImportDesign(DesignConverterType converterType)
		{
			ImportDesignWindowViewModel vm = new ImportDesignWindowViewModel(converterType, _cardDesignProjectStore, Logger, Metrics);
			Nullable<bool> dialogResult = UI.CreateWindow<ImportDesignWindow>(vm).ShowDialog();
			if (dialogResult == true)
			{
				// The imported design is opened as a new tab and selected; a cancelled dialog
				// changes nothing.
				SelectedDesign = RegisterCardDesignProjectVM(vm.ImportedCardDesign);

				Metrics.Event("ImportDesign", new Dictionary<string, object>
				                              {
				                              	{ "Type", converterType }
				                              });
			}
		}

		private CardDesignProjectViewModel GetCardDesignProjectVM(string cardDesignName)
		{
			// Open designs are matched by exact, case-sensitive name, which is how OpenCardDesign
			// avoids opening one design twice.
			return OpenDesigns.FirstOrDefault(cardDesignProjectVM => cardDesignProjectVM.CardDesignName == cardDesignName);
		}

		/// <summary>
		/// Every open design view model shares this window's editor state, settings and logger.
		/// </summary>
		private CardDesignProjectViewModel RegisterCardDesignProjectVM(ICardDesignProject cardDesignProject)
		{
			CardDesignProjectViewModel cardDesignProjectVM = new CardDesignProjectViewModel(cardDesignProject, EditorState, _settings, Logger);
			OpenDesigns.Add(cardDesignProjectVM);
			return cardDesignProjectVM;
		}

		private void OpenCardDesign(string cardDesignName)
		{
			// Check if the card design is already open
			CardDesignProjectViewModel cardDesignProjectVM = GetCardDesignProjectVM(cardDesignName);
			if (cardDesignProjectVM != null)
			{
				// Show this card design
				SelectedDesign = cardDesignProjectVM;
				return;
			}

			try
			{
				ICardDesignProject cardDesignProject = _cardDesignProjectStore.OpenCardDesign(cardDesignName);
				string[] missingFonts = GetMissingFontNames(cardDesignProject);
				// Missing fonts must be accepted for replacement before the design opens;
				// declining leaves the design closed and records no event.
				if (missingFonts.Any())
				{
					string defaultFontName = "Arial";
					if (MessageBox.Show(
						    Localizer.Instance.GetText("OpenCardDesign.ReplaceUnavailableFonts(fontNames)",
						                               string.Join(", ", missingFonts)),
						    Localizer.Instance.GetText("Common.Warning"),
						    MessageBoxButtons.OKCancel) != MessageBoxResult.OK)
					{
						return;
					}

					// ReplaceUnavailableFonts works out the missing fonts again, and every one is
					// replaced with Arial.
					ReplaceUnavailableFonts(cardDesignProject, defaultFontName);
				}

				// Create a design view for the given card design and add it to the tab control
				SelectedDesign = RegisterCardDesignProjectVM(cardDesignProject);

				Metrics.Event("OpenDesign", GetCardDesignProperties(cardDesignProject));
			}
			catch (Exception ex)
			{
				Logger.Warning($"Failed to open card design '{cardDesignName}':", ex);
				// Store errors select a localized message by their error code; any other exception
				// goes to the exception report box.
				if (ex is ProjectStoreException psex)
				{
					MessageBox.Show(Localizer.Instance.GetText($"OpenCardDesign.OpenFailedMessage.ProjectStoreError.{psex.Error}"), Localizer.Instance.GetText("OpenCardDesign.OpenFailedMessageTitle"), MessageBoxButtons.Close);
				}
				else
				{
					ExceptionReportBox.Show(Localizer.Instance.GetText("OpenCardDesign.OpenFailedMessageTitle"), ex, Metrics);
				}
			}
		}

		private bool SaveCardDesign(CardDesignProjectViewModel cardDesignProjectVM)
		{
			try
			{
				// OnSave is called only after the store saved without throwing, so a failed save
				// keeps the unsaved-changes state.
				_cardDesignProjectStore.SaveCardDesign(cardDesignProjectVM.CardDesignProject);
				cardDesignProjectVM.OnSave();
				return true;
			}
			catch (Exception ex)
			{
				// A failed save is reported and gives false, so closing callers keep the design open.
				Logger.Warning($"Failed to save card design '{cardDesignProjectVM?.CardDesignName}':", ex);
				if (ex is ProjectStoreException psex)
				{
					MessageBox.Show(Localizer.Instance.GetText($"SaveCardDesign.SaveFailedMessage.ProjectStoreError.{psex.Error}"), Localizer.Instance.GetText("SaveCardDesign.SaveFailedMessageTitle"), MessageBoxButtons.Close);
				}
				else
				{
					ExceptionReportBox.Show(Localizer.Instance.GetText("SaveCardDesign.SaveFailedMessageTitle"), ex, Metrics);
				}
				return false;
			}
		}

		private void OpenOnlineStore(bool openMyItemsTab = false)
		{
			try
			{
				if (!Brand.IsOnlineStoreEnabled)
				{
					return;
				}

				// The store program is started with "-t=items" for the user's items tab and
				// "-t=store" otherwise.
				string tabName = openMyItemsTab ? "items" : "store";
				BadgeMakerSoftware.Launch(Brand.GetFilePath(FilePath.StoreExecutable, PathHistory.Current), Logger, "-t=" + tabName, false);
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to launch the store:", ex);
			}
		}

		private void InitializeMetrics(bool forceAskToParticipate = false)
		{
			bool askToParticipate = false;
			bool enableMetrics = false;
			string userMetricsConsentPath = Brand.GetFilePath(FilePath.UserMetricsConsent, PathHistory.Current);
			// The consent file holds an improvement_program element with enabled and version
			// children; without the file, the user is always asked.
			if (File.Exists(userMetricsConsentPath))
			{
				try
				{
					XElement userMetricsConsent = XDocument.Load(userMetricsConsentPath).Element("improvement_program");
					// A file that cannot be read or parsed is ignored, leaving metrics off and no
					// question asked.
					enableMetrics = bool.Parse(userMetricsConsent.Element("enabled").Value);
					// If the user doesn't want to participate, then show the question again in later versions of the Studio.
					if (!enableMetrics)
					{
						// Example: a stored "enabled false" written by an older package than the
						// running one asks again; the same or a newer stored version keeps the
						// refusal silently.
						Version acceptedImprovementProgramPackageVersion = Version.Parse(userMetricsConsent.Element("version").Value);
						askToParticipate = Brand.PackageVersion > acceptedImprovementProgramPackageVersion;
					}
				}
				catch (Exception) { }
			}
			else
			{
				askToParticipate = true;
			}

			if (askToParticipate || forceAskToParticipate)
			{
				// Closing the dialog with any result other than true counts as declining, and the
				// choice is saved with the current package version.
				enableMetrics = new ImprovementProgramWindow().ShowDialog() == true;
				SaveMetricsPreferences(enableMetrics);
			}

			Metrics.IsEnabled = enableMetrics;
		}

		private void SaveMetricsPreferences(bool enableMetrics)
		{
			// The current package version is written with the choice, so InitializeMetrics
			// compares later packages against it.
			XDocument userMetricsConsent = new XDocument(
				new XElement("improvement_program",
				             new XElement("version", Brand.PackageVersion.ToString()),
				             new XElement("enabled", enableMetrics)));

			string userMetricsConsentPath = Brand.GetFilePath(FilePath.UserMetricsConsent, PathHistory.Current);
			try
			{
				userMetricsConsent.Save(userMetricsConsentPath);
			}
			catch (Exception ex)
			{
				// Only an access-denied failure is shown to the user, naming the folder; every
				// failure is logged.
				if (ex is UnauthorizedAccessException)
				{
					MessageBox.Show(Localizer.Instance.GetText("ImprovementProgramWindow.FailedToSavePreferences(path)", Path.GetDirectoryName(userMetricsConsentPath)), Localizer.Instance.GetText("Common.Warning"), MessageBoxButtons.Close);
				}
				Logger.Warning("Failed to save improvement program preferences:", ex);
			}
		}

		private byte[] GetCustomWatermarkImageData()
		{
			// The watermark is looked up as a resource of the brand's image folder inside this
			// application.
			Uri uri = new Uri("pack://application:,,,/Branding/" + Brand.EmbeddedResourceFolderName + "/Images/watermark.png");
			StreamResourceInfo streamInfo;
			try
			{
				streamInfo = Application.GetResourceStream(uri);
			}
			catch (IOException)
			{
				return null;
			}
			if (streamInfo == null)
			{
				return null;
			}
			using (Stream stream = streamInfo.Stream)
			{
				using (MemoryStream watermarkStream = new MemoryStream())
				{
					if (stream == null)
					{
						return null;
					}
					stream.CopyTo(watermarkStream);
					return watermarkStream.ToArray();
				}
			}
		}

		/// <summary>
		/// Builds the metrics properties for open and close events: layer types of both sides, the
		/// sided and stripe flags, and one count per element type.
		/// </summary>
		private Dictionary<string, object> GetCardDesignProperties(ICardDesignProject cardDesignProject)
		{
			LayerType[] frontDocumentLayers = cardDesignProject.CardDesignState.FrontDocument.Layers.Select(layer => layer.Type).ToArray();
			LayerType[] backDocumentLayers = cardDesignProject.CardDesignState.BackDocument.Layers.Select(layer => layer.Type).ToArray();

			Dictionary<string, object> properties = new Dictionary<string, object>
			                                        {
			                                        	{ "FrontLayers", string.Join(",", frontDocumentLayers) },
			                                        	{
			                                        		"BackLayers", string.Join(",", backDocumentLayers)
			                                        	},
			                                        	{ "IsSingleSided", cardDesignProject.CardDesignState.IsSingleSided },
			                                        	{ "HasMagstripe", cardDesignProject.CardDesignState.HasMagstripe }
			                                        };

			// Elements are grouped by runtime type, and the text "State" is removed from each type
			// name to form the key, so elements of a type named XState are counted under X.
			foreach (var item in cardDesignProject.CardDesignState.GetElements().GroupBy(element => element.GetType()).Select(group => new
			                                                                                                                             {
			                                                                                                                             	Element = group.Key.Name.Replace("State", ""),
			                                                                                                                             	Count = group.Count()
			                                                                                                                             }))
			{
				// The indexer is used, so a key equal to one already present replaces that value
				// instead of throwing.
				properties[item.Element] = item.Count;
			}

			return properties;
		}

		private string[] GetMissingFontNames(ICardDesignProject cardDesignProject)
		{
			// A set of available family names makes each lookup constant time; the result keeps
			// the order of the referenced names.
			HashSet<string> availableFontNames = new HashSet<string>(cardDesignProject.GetAllAvailableFontFamilyNames());
			return cardDesignProject.GetReferencedFontFamilyNames().Where(fontName => !availableFontNames.Contains(fontName)).ToArray();
		}

		private void ReplaceUnavailableFonts(ICardDesignProject cardDesignProject, string defaultFontName)
		{
			string[] missingFontNames = GetMissingFontNames(cardDesignProject);
			foreach (string missingFontName in missingFontNames)
			{
				cardDesignProject.ReplaceFontReferences(missingFontName, defaultFontName);
			}
		}

		// Only allows the types that make up a serialized exception to be read from a crash report.
		private sealed class CrashReportBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Resolution does not throw on unknown names, so an unresolvable type reaches the
				// same rejection as a disallowed one.
				Type type = Type.GetType($"{typeName}, {assemblyName}", false);
				if (type == null || !IsAllowed(type))
				{
					throw new SerializationException($"Type '{typeName}' is not allowed in a crash report.");
				}
				return type;
			}

			private static bool IsAllowed(Type type)
			{
				// Arrays are judged by their element type, so string[] and exception arrays pass
				// while arrays of other types do not.
				if (type.IsArray)
				{
					return IsAllowed(type.GetElementType());
				}
				// Allowed are exception types, primitive types, string, decimal, DateTime, Guid,
				// the internal dictionary type whose full name starts with ListDictionaryInternal,
				// and the serialization manager type.
				return typeof(Exception).IsAssignableFrom(type)
				       || type.IsPrimitive
				       || type == typeof(string)
				       || type == typeof(decimal)
				       || type == typeof(DateTime)
				       || type == typeof(Guid)
				       || (type.FullName != null && type.FullName.StartsWith("System.Collections.ListDictionaryInternal"))
				       || type.FullName == "System.Runtime.Serialization.SafeSerializationManager";
			}
		}
	}
}

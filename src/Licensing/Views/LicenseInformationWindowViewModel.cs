/*
 * Backs a read-only window that shows the current license's edition, key and expiration, read live
 * from the shared licensing model. The constructor subscribes to the model's LicenseValid event,
 * and each validation refreshes all bindings so the shown values follow a newly activated key;
 * Dispose must be called to drop that subscription. Entering another key opens a license window at
 * its key-entry step as a modal dialog, with the same model and services, so an activation there
 * updates this window through that event.
 */
using System;
using System.Windows;
using BMOnlineServices.Resources;
using Licensing;
using Localization;
using Logging;
using Metrics;
using MVVM;

namespace BadgeMakerShared.Views.Licensing
{
	public class LicenseInformationWindowViewModel : ViewModelBase, IWindowViewModel, IDisposable
	{
		private readonly LicensingModel _licensingModel;
		private readonly ResourceManager _resourceManager;
		private readonly Action<ProxySettings> _saveProxySettings;
		private readonly Func<string, string> _getAdvertisementUrl;
		private readonly bool _isOfflineLicenseSupportEnabled;
		private readonly ILogger _logger;
		private readonly IMetrics _metrics;

		public event Action<bool> WindowCloseRequested;
		public event Action<Window> DialogWindowRequested;

		public LicenseInformationWindowViewModel(LicensingModel licensingModel, ResourceManager resourceManager, ProxySettings proxySettings, Action<ProxySettings> saveProxySettings, Func<string, string> getAdvertisementUrl, string licenseDisplayNameKey, bool areAddonsVisible, bool isOfflineLicenseSupportEnabled, ILogger logger, IMetrics metrics)
		{
			_licensingModel = licensingModel;
			_resourceManager = resourceManager;
			_saveProxySettings = saveProxySettings;
			_getAdvertisementUrl = getAdvertisementUrl;
			_isOfflineLicenseSupportEnabled = isOfflineLicenseSupportEnabled;
			_logger = logger;
			_metrics = metrics;
			// The display name key is translated once here, so Edition does not follow a later
			// culture change.
			Edition = Localizer.Instance.GetText(licenseDisplayNameKey);
			_licensingModel.LicenseValid += LicensingModel_LicenseValid;
		}

		public string Edition { get; }
		/// <summary>
		/// LicenseKey and Expiration are computed on every read, so the refresh raised in
		/// LicensingModel_LicenseValid picks up new values.
		/// </summary>
		public string LicenseKey => _licensingModel.GetLicenseKey();

		/// <summary>
		/// Without an expiration date, the localized no-expiration text is shown in place of a
		/// date.
		/// </summary>
		public string Expiration => _licensingModel.HasExpirationDate()
			? _licensingModel.GetExpirationDate().ToShortDateString()
			: Localizer.Instance.GetText("LicenseInformation.NoExpiration");

		public bool OnWindowClose()
		{
			return true;
		}

		[Command]
		public void EnterAnotherKeyCommand()
		{
			// The proxy the model uses is the latest one saved from a license window.
			using (var vm = new LicenseWindowViewModel(_licensingModel, _resourceManager, _licensingModel.ProxySettings, _saveProxySettings, _getAdvertisementUrl, _isOfflineLicenseSupportEnabled, _logger, _metrics, LicenseWindowStep.EnterLicenseKey))
			{
				// When the window was wired by UI.Attach, its handler calls ShowDialog, so this
				// returns only after the dialog closes; the using block then disposes the dialog's
				// model subscriptions.
				Raise(DialogWindowRequested, UI.CreateWindow<LicenseWindow>(vm));
			}
		}

		[Command]
		public void OkCommand()
		{
			Raise(WindowCloseRequested, true);
		}

		/// <summary>
		/// Unsubscribes so the long-lived model no longer references this view model.
		/// </summary>
		public void Dispose()
		{
			_licensingModel.LicenseValid -= LicensingModel_LicenseValid;
		}

		private void LicensingModel_LicenseValid()
		{
			// An empty name refreshes every binding.
			RaisePropertyChanged(string.Empty);
		}
	}
}

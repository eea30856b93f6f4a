/*
 * Drives the license entry window, which opens at one of three steps that only change its message
 * text. Activation saves the typed proxy, sets it on the shared licensing model and asks the model
 * to activate the trimmed key; when offline support is on, a license file can be loaded instead.
 * The outcome comes back through the model's LicenseValid and LicenseInvalid events: validity
 * marks the license validated and closes the window with a true result, while invalidity shows a
 * localized status text. Dispose must be called to drop both subscriptions.
 */
using System;
using System.Windows;
using BMOnlineServices.Resources;
using Licensing;
using Localization;
using Logging;
using Metrics;
using Microsoft.Win32;
using MVVM;

namespace BadgeMakerShared.Views.Licensing
{
	public enum LicenseWindowStep
	{
		EnterLicenseKey,
		EvaluationLicense,
		AboutToExpireLicense
	}

	public class LicenseWindowViewModel : ViewModelBase, IWindowViewModel, IDisposable
	{
		private readonly LicensingModel _licensingModel;
		private readonly Action<ProxySettings> _saveProxySettings;
		private string _licenseKey;
		private string _proxyAddress;
		private string _errorText;

		public event Action<bool> WindowCloseRequested;
		public event Action<Window> DialogWindowRequested;

		public LicenseWindowViewModel(LicensingModel licensingModel, ResourceManager resourceManager, ProxySettings proxySettings, Action<ProxySettings> saveProxySettings, Func<string, string> getAdvertisementUrl, bool isOfflineLicenseSupportEnabled, ILogger logger, IMetrics metrics, LicenseWindowStep step)
		{
			_licensingModel = licensingModel;
			_saveProxySettings = saveProxySettings;
			// The step name forms the key; for example, EvaluationLicense reads
			// "LicenseWindow.Message.EvaluationLicense".
			Message = Localizer.Instance.GetText("LicenseWindow.Message." + step);
			LoadLicenseFileVisibility = isOfflineLicenseSupportEnabled ? Visibility.Visible : Visibility.Collapsed;
			_licenseKey = licensingModel.GetLicenseKey();
			// A null proxySettings leaves the address null.
			_proxyAddress = proxySettings?.Address;
			_licensingModel.LicenseValid += LicensingModel_LicenseValid;
			_licensingModel.LicenseInvalid += LicensingModel_LicenseInvalid;
		}

		public bool LicenseIsValidated { get; private set; }
		public string Message { get; }
		public Visibility LoadLicenseFileVisibility { get; }

		public string LicenseKey
		{
			get { return _licenseKey; }
			set { _licenseKey = value; RaisePropertyChanged(nameof(LicenseKey)); }
		}

		public string ProxyAddress
		{
			get { return _proxyAddress; }
			set { _proxyAddress = value; RaisePropertyChanged(nameof(ProxyAddress)); }
		}

		public string ErrorText
		{
			get { return _errorText; }
			set { _errorText = value; RaisePropertyChanged(nameof(ErrorText)); }
		}

		public bool OnWindowClose()
		{
			return true;
		}

		[Command]
		public void ActivateCommand()
		{
			// A blank or whitespace-only key stops here, before any proxy is saved or activation
			// is tried.
			if (string.IsNullOrWhiteSpace(LicenseKey))
			{
				ErrorText = Localizer.Instance.GetText("LicenseWindow.EmptyKey");
				return;
			}
			var proxySettings = new ProxySettings { Address = ProxyAddress };
			// The proxy is saved and set on the model before activating, so the attempt uses it
			// and it stays set even when activation fails.
			_saveProxySettings(proxySettings);
			_licensingModel.ProxySettings = proxySettings;
			// Cleared first so an old message does not linger; a refusal or the LicenseInvalid
			// handler may set it again.
			ErrorText = null;
			if (!_licensingModel.ActivateLicense(LicenseKey.Trim(), out string refusal))
			{
				ErrorText = refusal;
			}
		}

		[Command]
		public void LoadLicenseFileCommand()
		{
			var dialog = new OpenFileDialog();
			if (dialog.ShowDialog() == true)
			{
				ErrorText = null;
				_licensingModel.LoadLicenseFile(dialog.FileName);
			}
		}

		[Command]
		public void CancelCommand()
		{
			Raise(WindowCloseRequested, false);
		}

		public void Dispose()
		{
			_licensingModel.LicenseValid -= LicensingModel_LicenseValid;
			_licensingModel.LicenseInvalid -= LicensingModel_LicenseInvalid;
		}

		private void LicensingModel_LicenseValid()
		{
			LicenseIsValidated = true;
			Raise(WindowCloseRequested, true);
		}

		private void LicensingModel_LicenseInvalid(LicensingModel.Status status)
		{
			// The status name forms the localization key, as "License.Status." followed by the
			// value's name.
			ErrorText = Localizer.Instance.GetText("License.Status." + status);
		}
	}
}

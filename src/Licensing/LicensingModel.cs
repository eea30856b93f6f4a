/*
 * Keeps the application's license: it loads the license file, verifies the signed data with the
 * brand's RSA key, and exposes the features, evaluation flag and expiration of data that passed.
 * Licenses arrive from the stored file, from the license server through activation or online
 * validation, or from an offline file the user loads. Each of them goes through Accept, which
 * checks it, stores it, saves it when asked and reports through LicenseValid or LicenseInvalid.
 * _license holds the last loaded or accepted license element and _data its verified data; _data
 * stays null until a validation succeeds, so feature checks return false before that.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Logging;

namespace Licensing
{
	/// <summary>
	/// The license file is &lt;License Key="..." Registration="Online|Offline"&gt; holding Data (base64
	/// of &lt;LicenseData Key="..." Features="Design DesktopEdition ..." Expiration="date"
	/// Evaluation="true|false" GraceEnd="date"/&gt;) and Signature (base64, RSA SHA256 PKCS#1 of
	/// Data's bytes). Features are read only from data whose signature verifies.
	/// </summary>
	public class LicensingModel
	{
		public enum LicensedFeatures
		{
			Design,
			DesktopEdition,
			BasicEdition,
			NewEditions
		}

		public enum RegistrationType
		{
			Online,
			Offline
		}

		public enum Status
		{
			UnknownLicense,
			OnlineCheckNotPerformed,
			EvaluationLicenseExpired,
			LicenseExpired
		}

		private readonly LicenseServer _server = new LicenseServer();
		private readonly LicensedFeatures _requiredFeature;
		private readonly string _serverUrl;
		private readonly string _licenseFilePath;
		private readonly string _validationKey;
		private readonly ILogger _logger;
		private XElement _license;
		/// <summary>
		/// Set only from data that passed Check, either in Accept or in the grace-period branch of
		/// online validation.
		/// </summary>
		private XElement _data;

		public event Action LicenseValid;
		public event Action<Status> LicenseInvalid;
		/// <summary>
		/// An online license whose server could not be reached after its grace period ended.
		/// </summary>
		public event Action LicenseExpired;

		public LicensingModel(ProxySettings proxySettings, LicensedFeatures requiredFeature, string serverUrl, string licenseFilePath, string validationKey, ILogger logger)
		{
			ProxySettings = proxySettings;
			_requiredFeature = requiredFeature;
			_serverUrl = serverUrl;
			_licenseFilePath = licenseFilePath;
			_validationKey = validationKey;
			_logger = logger;
			// An unreadable file leaves _license null, so HasLicense is false; nothing is verified
			// until a Validate call.
			if (File.Exists(licenseFilePath))
			{
				try
				{
					_license = XElement.Load(licenseFilePath);
				}
				catch (XmlException ex)
				{
					logger.Warning("Failed to read the license file:", ex);
				}
			}
		}

		public ProxySettings ProxySettings { get; set; }

		public bool HasLicense()
		{
			return _license != null;
		}

		public string GetLicenseKey()
		{
			return (string)_license?.Attribute("Key");
		}

		public RegistrationType GetRegistrationType()
		{
			// A missing attribute or a missing license counts as Online.
			return (string)_license?.Attribute("Registration") == nameof(RegistrationType.Offline) ? RegistrationType.Offline : RegistrationType.Online;
		}

		public void ValidateLicenseOffline()
		{
			// Checks the stored license without saving it again; a missing license arrives as null
			// and reports UnknownLicense.
			Accept(_license, false);
		}

		public void ValidateLicenseOnline()
		{
			var license = _server.Validate(_serverUrl, ProxySettings, GetLicenseKey(), out string refusal);
			if (license != null)
			{
				// Marked Online so that GetRegistrationType reads it back from the saved file.
				license.SetAttributeValue("Registration", RegistrationType.Online);
				Accept(license, true);
				return;
			}
			_logger.Warning("Online license check not performed: {0}", refusal);
			// Without the server, the stored data serves until the grace period it names ends.
			if (Check(_license, out XElement data) == null && data.Attribute("GraceEnd") != null)
			{
				if ((DateTime)data.Attribute("GraceEnd") > DateTime.Now)
				{
					// In this branch the stored file is neither rewritten nor replaced.
					_data = data;
					LicenseValid?.Invoke();
				}
				else
				{
					LicenseExpired?.Invoke();
				}
				return;
			}
			LicenseInvalid?.Invoke(Status.OnlineCheckNotPerformed);
		}

		/// <summary>
		/// False with the server's refusal; otherwise the outcome comes through the events.
		/// </summary>
		public bool ActivateLicense(string key, out string refusal)
		{
			var license = _server.Activate(_serverUrl, ProxySettings, key, out refusal);
			if (license == null)
			{
				_logger.Warning("License activation refused: {0}", refusal);
				return false;
			}
			license.SetAttributeValue("Registration", RegistrationType.Online);
			Accept(license, true);
			return true;
		}

		/// <summary>
		/// The outcome comes through the events; only a valid file replaces the license file.
		/// </summary>
		public void LoadLicenseFile(string path)
		{
			XElement license = null;
			try
			{
				license = XElement.Load(path);
				// Marked Offline before the check, so a loaded file is saved with that
				// registration.
				license.SetAttributeValue("Registration", RegistrationType.Offline);
			}
			catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
			{
				_logger.Warning("Failed to read the offline license file:", ex);
			}
			// A failed read passes null, which Verify turns into UnknownLicense, leaving the
			// current license in place.
			Accept(license, true);
		}

		public bool IsFeatureEnabled(LicensedFeatures feature)
		{
			return Enables(_data, feature);
		}

		public bool IsEvaluationLicense()
		{
			return (bool?)_data?.Attribute("Evaluation") == true;
		}

		public bool HasExpirationDate()
		{
			return _data?.Attribute("Expiration") != null;
		}

		public DateTime GetExpirationDate()
		{
			// Throws when no data is validated or the data has no Expiration; HasExpirationDate
			// tells which case applies.
			return (DateTime)_data.Attribute("Expiration");
		}

		public bool DeactivateLicense()
		{
			if (!_server.Deactivate(_serverUrl, ProxySettings, GetLicenseKey(), out string refusal))
			{
				_logger.Warning("License deactivation refused: {0}", refusal);
				return false;
			}
			// The local file and fields are left as they are; RemoveLicense clears them.
			return true;
		}

		public void RemoveLicense()
		{
			File.Delete(_licenseFilePath);
			_license = null;
			// Clearing both fields makes feature checks return false afterwards.
			_data = null;
		}

		private void Accept(XElement license, bool save)
		{
			var status = Check(license, out XElement data);
			// An invalid license leaves the previous _license and _data unchanged.
			if (status != null)
			{
				LicenseInvalid?.Invoke(status.Value);
				return;
			}
			_license = license;
			_data = data;
			if (save)
			{
				// Creates the license folder if it is absent before saving.
				Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath));
				license.Save(_licenseFilePath);
			}
			LicenseValid?.Invoke();
		}

		/// <summary>
		/// Null when the license is valid.
		/// </summary>
		private Status? Check(XElement license, out XElement data)
		{
			data = Verify(license);
			if (!Enables(data, _requiredFeature))
			{
				return Status.UnknownLicense;
			}
			// A missing Expiration casts to null, and a comparison with null is false, so such
			// data never expires.
			if ((DateTime?)data.Attribute("Expiration") < DateTime.Now)
			{
				return (bool?)data.Attribute("Evaluation") == true ? Status.EvaluationLicenseExpired : Status.LicenseExpired;
			}
			return null;
		}

		private XElement Verify(XElement license)
		{
			try
			{
				// A null license or a missing Data reaches FromBase64String as null and raises
				// ArgumentNullException, which the filter below turns into a null result.
				var bytes = Convert.FromBase64String((string)license?.Element("Data"));
				using (var rsa = new RSACryptoServiceProvider())
				{
					rsa.FromXmlString(_validationKey);
					// A signature that does not match returns null without parsing the data.
					if (!rsa.VerifyData(bytes, "SHA256", Convert.FromBase64String((string)license.Element("Signature"))))
					{
						return null;
					}
				}
				var data = XElement.Parse(Encoding.UTF8.GetString(bytes));
				// The signed data names its key, so it serves no other key.
				return (string)data.Attribute("Key") == (string)license.Attribute("Key") ? data : null;
			}
			catch (Exception ex) when (ex is ArgumentNullException || ex is FormatException || ex is CryptographicException || ex is XmlException)
			{
				_logger.Warning("Failed to read the license data:", ex);
				return null;
			}
		}

		private static bool Enables(XElement data, LicensedFeatures feature)
		{
			// Features is a space-separated list matched exactly and case-sensitively; for "Design
			// DesktopEdition", Design is enabled and BasicEdition is not, and null data enables
			// nothing.
			return ((string)data?.Attribute("Features") ?? "").Split(' ').Contains(feature.ToString());
		}
	}
}

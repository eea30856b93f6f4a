/*
 * Exercises LicensingModel against license files written into a per-test temporary folder and
 * signed with a key the tests generate. Each test builds models through NewModel, which records
 * the valid, invalid and expired events in fields. It then drives offline validation, file
 * loading, online calls or removal, and checks the recorded events and the file on disk. Tests
 * that expect acceptance first set the validation key to the public half of the test key; the
 * others keep the brand key, so the same signatures count as foreign. xUnit creates a fresh
 * instance for each test and calls Dispose to delete its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using BadgeMakerDesignUI.Branding;
using Licensing;
using Logging;
using Xunit;

namespace BadgeMakerDesignUI.Tests
{
	public class LicensingModelTests : IDisposable
	{
		/// <summary>
		/// Space-separated feature names, spliced as a raw attribute into the LicenseData element
		/// that WriteForeignLicense signs.
		/// </summary>
		private const string AllFeatures = "Features=\"Design DesktopEdition BasicEdition NewEditions\"";
		// The tests' own key; the brand's private key is kept nowhere, so this key is foreign to the brand.
		private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
		/// <summary>
		/// A new GUID folder for each instance keeps tests from sharing license files.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		/// <summary>
		/// Holds each status passed to LicenseInvalid, in order, so assertions can join them; two
		/// unknown results read "UnknownLicense,UnknownLicense".
		/// </summary>
		private readonly List<LicensingModel.Status> _invalid = new List<LicensingModel.Status>();
		private bool _valid;
		private bool _expired;
		/// <summary>
		/// Read only when NewModel runs, so a test must replace it before building the model that
		/// should accept test-signed licenses.
		/// </summary>
		private string _validationKey = Brand.LicenseValidationKey;

		private string LicensePath => Path.Combine(_folder, "license", "license.xml");

		private LicensingModel NewModel()
		{
			var model = new LicensingModel(new ProxySettings(), LicensingModel.LicensedFeatures.DesktopEdition, "http://localhost/", LicensePath, _validationKey, Logger.GetLogger("tests"));
			model.LicenseValid += () => _valid = true;
			model.LicenseInvalid += _invalid.Add;
			model.LicenseExpired += () => _expired = true;
			return model;
		}

		// A license for key K whose data holds the given attributes, signed with the given key.
		private string WriteForeignLicense(string path, RSACryptoServiceProvider key, string data)
		{
			// The signature covers exactly these UTF-8 bytes, which are stored base64-encoded in
			// Data so they can be checked against Signature with the public key.
			var bytes = Encoding.UTF8.GetBytes("<LicenseData Key=\"K\" " + data + " />");
			var signature = Convert.ToBase64String(key.SignData(bytes, "SHA256"));
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Registration is fixed to Offline, which the restart test reads back through
			// GetRegistrationType.
			new XElement("License", new XAttribute("Key", "K"), new XAttribute("Registration", "Offline"), new XElement("Data", Convert.ToBase64String(bytes)), new XElement("Signature", signature)).Save(path);
			// The returned text lets tests prove the file is unchanged after the model runs.
			return File.ReadAllText(path);
		}

		public void Dispose()
		{
			if (Directory.Exists(_folder))
			{
				Directory.Delete(_folder, true);
			}
		}

		[Fact]
		public void WithoutLicenseFile_HasNoLicenseAndIsInvalid()
		{
			var model = NewModel();
			model.ValidateLicenseOffline();

			Assert.False(model.HasLicense());
			Assert.Equal("UnknownLicense", string.Join(",", _invalid));
		}

		[Fact]
		public void ServerRefusesActivationValidationAndDeactivation_KeyFileStays()
		{
			var content = WriteForeignLicense(LicensePath, Key, AllFeatures);
			var model = NewModel();

			Assert.False(model.ActivateLicense("K", out string refusal));
			Assert.False(string.IsNullOrEmpty(refusal));
			model.ValidateLicenseOnline();
			Assert.False(model.DeactivateLicense());
			// Only online validation reports a status; the refused activation and deactivation add
			// no entry.
			Assert.Equal("OnlineCheckNotPerformed", string.Join(",", _invalid));
			Assert.Equal(content, File.ReadAllText(LicensePath));
		}

		[Fact]
		public void ForeignSignedLicense_IsInvalidAndEnablesNothing()
		{
			var offline = Path.Combine(_folder, "offline.xml");
			WriteForeignLicense(LicensePath, Key, AllFeatures);
			WriteForeignLicense(offline, Key, AllFeatures);
			var model = NewModel();
			model.ValidateLicenseOffline();
			model.LoadLicenseFile(offline);

			Assert.False(_valid);
			// One UnknownLicense from the stored file and one from the loaded file, because the
			// brand key cannot verify the test key's signatures.
			Assert.Equal("UnknownLicense,UnknownLicense", string.Join(",", _invalid));
			foreach (LicensingModel.LicensedFeatures feature in Enum.GetValues(typeof(LicensingModel.LicensedFeatures)))
			{
				Assert.False(model.IsFeatureEnabled(feature));
			}
		}

		[Fact]
		public void OwnSignedOfflineLicense_IsAcceptedSavedAndValidAtNextStart()
		{
			_validationKey = Key.ToXmlString(false);
			var offline = Path.Combine(_folder, "offline.xml");
			WriteForeignLicense(offline, Key, "Features=\"DesktopEdition NewEditions\" Expiration=\"2999-01-01\"");
			var model = NewModel();
			model.LoadLicenseFile(offline);

			Assert.True(_valid);
			// Lists enabled features in enum order, so only the two named in the license may be
			// on.
			Assert.Equal("DesktopEdition,NewEditions", string.Join(",", Enum.GetValues(typeof(LicensingModel.LicensedFeatures)).Cast<LicensingModel.LicensedFeatures>().Where(model.IsFeatureEnabled)));
			_valid = false;
			// A second model on the same path acts as a restart and must accept the file that
			// LoadLicenseFile saved.
			var next = NewModel();
			next.ValidateLicenseOffline();
			Assert.True(_valid);
			Assert.Equal(LicensingModel.RegistrationType.Offline, next.GetRegistrationType());
			Assert.Empty(_invalid);
		}

		[Fact]
		public void ExpiredSignedLicense_IsRefusedByKindAndKeepsLicenseFile()
		{
			_validationKey = Key.ToXmlString(false);
			var offline = Path.Combine(_folder, "offline.xml");
			var content = WriteForeignLicense(LicensePath, Key, AllFeatures);
			var model = NewModel();
			WriteForeignLicense(offline, Key, AllFeatures + " Expiration=\"2000-01-01\"");
			model.LoadLicenseFile(offline);
			// The same expired data plus Evaluation changes the reported kind to
			// EvaluationLicenseExpired.
			WriteForeignLicense(offline, Key, AllFeatures + " Expiration=\"2000-01-01\" Evaluation=\"true\"");
			model.LoadLicenseFile(offline);

			Assert.False(_valid);
			Assert.Equal("LicenseExpired,EvaluationLicenseExpired", string.Join(",", _invalid));
			Assert.Equal(content, File.ReadAllText(LicensePath));
		}

		[Fact]
		public void ServerRefusesValidation_StoredLicenseServesUntilGraceEnd()
		{
			_validationKey = Key.ToXmlString(false);
			WriteForeignLicense(LicensePath, Key, "Features=\"DesktopEdition\" GraceEnd=\"2999-01-01\"");
			var model = NewModel();
			// The server refuses, yet a future GraceEnd keeps the stored license valid.
			model.ValidateLicenseOnline();
			Assert.True(_valid && model.IsFeatureEnabled(LicensingModel.LicensedFeatures.DesktopEdition));
			Assert.False(_expired);

			_valid = false;
			WriteForeignLicense(LicensePath, Key, "Features=\"DesktopEdition\" GraceEnd=\"2000-01-01\"");
			// A past GraceEnd raises LicenseExpired rather than LicenseInvalid, which is why the
			// invalid list stays empty.
			NewModel().ValidateLicenseOnline();
			Assert.False(_valid);
			Assert.True(_expired);
			Assert.Empty(_invalid);
		}

		[Fact]
		public void RemoveLicense_DeletesFile()
		{
			WriteForeignLicense(LicensePath, Key, AllFeatures);
			// The file is deleted even though its signature does not verify against the brand key.
			NewModel().RemoveLicense();

			Assert.False(File.Exists(LicensePath));
		}
	}
}

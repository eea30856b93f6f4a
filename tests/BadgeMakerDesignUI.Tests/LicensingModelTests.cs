using System;
using System.Collections.Generic;
using System.IO;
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
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly List<LicensingModel.Status> _invalid = new List<LicensingModel.Status>();
		private bool _valid;

		private string LicensePath => Path.Combine(_folder, "license", "license.xml");

		private LicensingModel NewModel()
		{
			var model = new LicensingModel(new ProxySettings(), LicensingModel.LicensedFeatures.DesktopEdition, "http://localhost/", LicensePath, Brand.LicenseValidationKey, Logger.GetLogger("tests"));
			model.LicenseValid += () => _valid = true;
			model.LicenseInvalid += _invalid.Add;
			return model;
		}

		// A license for key K enabling every feature, signed with a key that is not the brand's.
		private string WriteForeignLicense(string path)
		{
			var data = Encoding.UTF8.GetBytes("<LicenseData Key=\"K\" Features=\"Design DesktopEdition BasicEdition NewEditions\" />");
			string signature;
			using (var rsa = new RSACryptoServiceProvider(2048))
			{
				signature = Convert.ToBase64String(rsa.SignData(data, "SHA256"));
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			new XElement("License", new XAttribute("Key", "K"), new XAttribute("Registration", "Offline"), new XElement("Data", Convert.ToBase64String(data)), new XElement("Signature", signature)).Save(path);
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
			var content = WriteForeignLicense(LicensePath);
			var model = NewModel();

			Assert.False(model.ActivateLicense("K", out string refusal));
			Assert.False(string.IsNullOrEmpty(refusal));
			model.ValidateLicenseOnline();
			Assert.False(model.DeactivateLicense());
			Assert.Equal("OnlineCheckNotPerformed", string.Join(",", _invalid));
			Assert.Equal(content, File.ReadAllText(LicensePath));
		}

		[Fact]
		public void ForeignSignedLicense_IsInvalidAndEnablesNothing()
		{
			var offline = Path.Combine(_folder, "offline.xml");
			WriteForeignLicense(LicensePath);
			WriteForeignLicense(offline);
			var model = NewModel();
			model.ValidateLicenseOffline();
			model.LoadLicenseFile(offline);

			Assert.False(_valid);
			Assert.Equal("UnknownLicense,UnknownLicense", string.Join(",", _invalid));
			foreach (LicensingModel.LicensedFeatures feature in Enum.GetValues(typeof(LicensingModel.LicensedFeatures)))
			{
				Assert.False(model.IsFeatureEnabled(feature));
			}
		}

		[Fact]
		public void RemoveLicense_DeletesFile()
		{
			WriteForeignLicense(LicensePath);
			NewModel().RemoveLicense();

			Assert.False(File.Exists(LicensePath));
		}
	}
}

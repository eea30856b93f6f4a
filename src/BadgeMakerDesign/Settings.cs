/*
 * Holds the user's settings as bindable properties and persists them by reflection over every
 * public instance property. Save writes each non-null value as an element named after its
 * property, converted to invariant text with its TypeDescriptor converter, and Load reads the
 * elements back the same way. ProxySettings is the exception: it is stored as its Address alone.
 * Default lazily builds one shared instance on the brand's settings file path; Load must be called
 * to fill it, since the constructor only records the path.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using BadgeMakerDesignUI.Branding;
using Licensing;
using Logging;

namespace BadgeMakerDesign
{
	/// <summary>
	/// The user's settings, kept as one element per property in an XML file of the user's data.
	/// </summary>
	public class Settings : INotifyPropertyChanged
	{
		private static Settings _default;
		private readonly string _path;
		/// <summary>
		/// These field defaults stand until Load finds an element for the property.
		/// </summary>
		private string _projectsFolder = Brand.GetFolderPath(FolderPath.DefaultDesignProjectsFolder, PathHistory.Current);
		private ProxySettings _licenseProxySettings = new ProxySettings();
		private string _lastUsedPrinterName;
		private string _onlineServicesURL;
		private bool _isCardDesignPanelVisible = true;
		private bool _isElementPropertiesPanelVisible = true;
		private CultureInfo _uiLanguage = new CultureInfo("en");
		private DateTime _startupMessageTimestamp;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Created on first access and reused after that; the file is not read here.
		/// </summary>
		public static Settings Default => _default ?? (_default = new Settings(Brand.GetFilePath(FilePath.Settings, PathHistory.Current)));

		internal Settings(string path)
		{
			_path = path;
		}

		public string ProjectsFolder { get => _projectsFolder; set => Set(ref _projectsFolder, value); }
		public ProxySettings LicenseProxySettings { get => _licenseProxySettings; set => Set(ref _licenseProxySettings, value); }
		public string LastUsedPrinterName { get => _lastUsedPrinterName; set => Set(ref _lastUsedPrinterName, value); }
		public string OnlineServicesURL { get => _onlineServicesURL; set => Set(ref _onlineServicesURL, value); }
		public bool IsCardDesignPanelVisible { get => _isCardDesignPanelVisible; set => Set(ref _isCardDesignPanelVisible, value); }
		public bool IsElementPropertiesPanelVisible { get => _isElementPropertiesPanelVisible; set => Set(ref _isElementPropertiesPanelVisible, value); }
		public CultureInfo UILanguage { get => _uiLanguage; set => Set(ref _uiLanguage, value); }
		public DateTime StartupMessageTimestamp { get => _startupMessageTimestamp; set => Set(ref _startupMessageTimestamp, value); }

		/// <summary>
		/// A missing file keeps the defaults.
		/// </summary>
		public void Load(ILogger logger)
		{
			if (!File.Exists(_path))
			{
				logger.Info("No settings file at '{0}', using the defaults.", _path);
				return;
			}
			var root = XDocument.Load(_path).Root;
			// Properties without an element, for example ones added after the file was written,
			// keep their current values.
			foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => root.Element(property.Name) != null))
			{
				var text = root.Element(property.Name).Value;
				// A value the converter cannot read throws out of Load, leaving the properties
				// before it already set.
				property.SetValue(this, property.PropertyType == typeof(ProxySettings) ? new ProxySettings { Address = text } : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
			}
		}

		public void Save()
		{
			// A null value writes no element, so on the next Load that property keeps its field
			// default; for ProjectsFolder, that is the default designs folder again.
			var elements = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(property => new { property.Name, Value = property.GetValue(this) }).Where(pair => pair.Value != null)
				.Select(pair => new XElement(pair.Name, pair.Value is ProxySettings proxySettings ? proxySettings.Address : TypeDescriptor.GetConverter(pair.Value).ConvertToInvariantString(pair.Value)));
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			new XDocument(new XElement("settings", elements)).Save(_path);
		}

		private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			field = value;
			// Raised on every assignment, even when the value is unchanged.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

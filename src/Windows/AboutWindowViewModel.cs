/*
 * Supplies the About window with a localized version string, marked as a test version when the
 * brand is in its test environment.
 */
using MVVM;
using System;
using System.Reflection;
using Localization;
using System.Windows;

namespace BadgeMakerDesignUI.Windows
{
	class AboutWindowViewModel : ViewModelBase
	{
		public string ApplicationVersion
		{
			get
			{
				return _applicationVersion;
			}
			set
			{
				_applicationVersion = value;
				RaisePropertyChanged("ApplicationVersion");
			}
		}
		private string _applicationVersion;

		public AboutWindowViewModel()
		{
			// The localized template receives the assembly version as its argument.
			this.ApplicationVersion = Localizer.Instance.GetText("About.Version(version)", Assembly.GetExecutingAssembly().GetName().Version);

			if(Branding.Brand.IsTestEnvironment)
				this.ApplicationVersion += " (test version)";
		}
	}
}

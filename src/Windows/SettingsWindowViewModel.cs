/*
 * Edits a copy of the projects folder setting. Nothing reaches the shared Settings until OK, which
 * writes the folder back, saves and closes.
 */
using System;
using BadgeMakerDesign;
using Logging;

namespace BadgeMakerDesignUI.Windows
{
	class SettingsWindowViewModel : MVVM.ViewModelBase, MVVM.IWindowViewModel
	{
		private readonly Settings _settings;
		private readonly ILogger _logger;
		private string _projectsFolder;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		public SettingsWindowViewModel(Settings settings, ILogger logger)
		{
			_settings = settings;
			_logger = logger;
			this.ProjectsFolder = settings.ProjectsFolder;
		}

		public string ProjectsFolder
		{
			get { return _projectsFolder; }
			set { _projectsFolder = value; RaisePropertyChanged("ProjectsFolder"); }
		}

		public bool OnWindowClose()
		{
			return true;
		}

		[MVVM.Command]
		public void OkCommand()
		{
			// Setting the folder makes the main window rebuild its card design store.
			_settings.ProjectsFolder = this.ProjectsFolder;
			try
			{
				// A failed save is only logged: the window still closes and the new folder stays
				// set in memory.
				_settings.Save();
			}
			catch (Exception ex)
			{
				_logger.Warning("Failed to save settings:", ex);
			}
			Raise(WindowCloseRequested, true);
		}
	}
}

/*
 * Saves the open design under a name the user types, starting from its current name. The store
 * does the save, and afterwards the project carries the new name. A failure is logged with both
 * names and shown in ErrorMessage, and the window stays open.
 */
using System;
using BadgeMakerDesign;
using Logging;
using Metrics;
using MVVM;

namespace BadgeMakerDesignUI.Windows
{
	class SaveAsWindowViewModel : ViewModelBase, IWindowViewModel
	{
		private readonly ICardDesignProjectStore _store;
		private readonly ICardDesignProject _project;
		private readonly ILogger _logger;
		private string _errorMessage;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		public SaveAsWindowViewModel(ICardDesignProjectStore store, ICardDesignProject project, ILogger logger, IMetrics metrics)
		{
			_store = store;
			_project = project;
			_logger = logger;
			this.CardDesignName = project.Name;
		}

		public string CardDesignName { get; set; }

		public string ErrorMessage
		{
			get { return _errorMessage; }
			set { _errorMessage = value; RaisePropertyChanged(nameof(ErrorMessage)); }
		}

		public bool OnWindowClose()
		{
			return true;
		}

		[Command]
		public void OkCommand()
		{
			try
			{
				// Any exception here keeps the window open so another name can be tried.
				_store.SaveCardDesignAs(_project, this.CardDesignName);
			}
			catch (Exception ex)
			{
				_logger.Warning($"Failed to save card design '{_project.Name}' as '{this.CardDesignName}':", ex);
				this.ErrorMessage = ProjectStoreException.GetDialogText(ex);
				return;
			}
			Raise(WindowCloseRequested, true);
		}
	}
}

/*
 * Drives the import dialog. Browse picks a file and suggests a design name from it, and Import
 * hands the file, the name and the store to the converter for the chosen type. A failed import is
 * logged and shown in ErrorMessage, and the window stays open. A successful one is kept in
 * ImportedCardDesign, and the window is asked to close with true.
 */
using System;
using System.IO;
using BadgeMakerDesign;
using Localization;
using Logging;
using Metrics;
using Microsoft.Win32;
using MVVM;

namespace BadgeMakerDesignUI.Windows.Importing
{
	class ImportDesignWindowViewModel : ViewModelBase, IWindowViewModel
	{
		private readonly DesignConverterType _converterType;
		private readonly ICardDesignProjectStore _store;
		private readonly ILogger _logger;
		private string _filePath;
		private string _cardDesignName;
		private string _errorMessage;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		public ImportDesignWindowViewModel(DesignConverterType converterType, ICardDesignProjectStore store, ILogger logger, IMetrics metrics)
		{
			_converterType = converterType;
			_store = store;
			_logger = logger;
		}

		public ICardDesignProject ImportedCardDesign { get; private set; }

		public string FilePath
		{
			get { return _filePath; }
			set { _filePath = value; RaisePropertyChanged(nameof(FilePath)); }
		}

		public string CardDesignName
		{
			get { return _cardDesignName; }
			set { _cardDesignName = value; RaisePropertyChanged(nameof(CardDesignName)); }
		}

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
		public void BrowseCommand()
		{
			// The filter text is looked up for each converter type, e.g.
			// ImportDesign.FileFilter.Archive.
			var dialog = new OpenFileDialog { Filter = Localizer.Instance.GetText($"ImportDesign.FileFilter.{_converterType}") };
			if (dialog.ShowDialog() == true)
			{
				this.FilePath = dialog.FileName;
				// The name follows the chosen file, e.g. Badge.zip gives Badge; browsing again
				// replaces any name typed in.
				this.CardDesignName = Path.GetFileNameWithoutExtension(dialog.FileName);
			}
		}

		[Command]
		public void ImportCommand()
		{
			try
			{
				this.ImportedCardDesign = DesignConverter.For(_converterType).Import(this.FilePath, this.CardDesignName, _store);
			}
			catch (Exception ex)
			{
				_logger.Warning($"Failed to import '{this.FilePath}' as {_converterType}:", ex);
				this.ErrorMessage = ProjectStoreException.GetDialogText(ex);
				return;
			}
			Raise(WindowCloseRequested, true);
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(FilePath))]
		public bool CanImportCommand()
		{
			// Only the path is required; the name goes to the converter as it stands.
			return this.FilePath != null;
		}
	}
}

/*
 * Backs the change log window: the constructor reads the brand's embedded changelog as UTF-8 text,
 * and OkCommand asks the window to close.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BadgeMakerDesign;
using Logging;

namespace BadgeMakerDesignUI.Windows
{
	class ChangeLogWindowViewModel : MVVM.ViewModelBase, MVVM.IWindowViewModel
	{
		string _changeLogText;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		public ChangeLogWindowViewModel(ILogger logger)
		{
			try
			{
				using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BadgeMakerDesignUI.Branding." + Branding.Brand.EmbeddedResourceFolderName + ".changelog.txt"))
				{
					using (var streamReader = new StreamReader(stream, Encoding.UTF8))
					{
						this.ChangeLogText = streamReader.ReadToEnd();
					}
				}
			}
			catch (Exception ex)
			{
				// If the resource is missing or unreadable, the failure is logged and
				// ChangeLogText stays null.
				logger.Warning("Failed to read changelog:", ex);
			}
		}

		public bool OnWindowClose()
		{
			// Returns true so a close request is never blocked.
			return true;
		}

		[MVVM.Command]
		public void OkCommand()
		{
			// Passes true as the close result to WindowCloseRequested listeners.
			Raise(WindowCloseRequested, true);
		}

		public string ChangeLogText
		{
			get { return _changeLogText; }
			set { _changeLogText = value; RaisePropertyChanged("ChangeLogText"); }
		}
	}
}

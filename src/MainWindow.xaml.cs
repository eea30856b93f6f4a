/*
 * Main application window: it binds a MainWindowViewModel as its data context, tells the view
 * model once content has first rendered, and saves and restores its placement through a
 * brand-specific file between runs.
 */
using System;
using MVVM;

namespace BadgeMakerDesignUI
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
		private string _windowPlacementPath;

		public MainWindow()
		{
			InitializeComponent();

			UI.Attach(this, new MainWindowViewModel());
			// UIReadyCommand is run only after the first render, so the view model's work starts
			// once the window is on screen.
			this.ContentRendered += (sender, e) => ((ViewModelBase)this.DataContext)["UIReadyCommand"].Execute(null);

			_windowPlacementPath = Branding.Brand.GetFilePath(Branding.FilePath.WindowPlacement, Branding.PathHistory.Current);
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);

			//save window placement
			try
			{
				WindowPlacementHelper.SaveWindowPlacement(this, _windowPlacementPath);
			}
			catch (Exception ex)
			{
				((System.Windows.Application.Current as App)?.Logger)?.Warning("Failed to save the window placement to '" + _windowPlacementPath + "':", ex);
			}
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			//restore window placement
			try
			{
				// Restoring here works because the window handle exists but the window is not yet
				// shown; failures are only logged.
				WindowPlacementHelper.RestoreWindow(this, _windowPlacementPath);
			}
			catch (Exception ex)
			{
				((System.Windows.Application.Current as App)?.Logger)?.Warning("Failed to restore window from the file '" + _windowPlacementPath + "':", ex);
			}
		}
	}
}

using System;
using System.Linq;
using System.Windows;

namespace MVVM
{
	public static class UI
	{
		public static TWindow CreateWindow<TWindow>(object viewModel) where TWindow : Window, new()
		{
			var window = new TWindow();
			var owner = Application.Current?.Windows.Cast<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
			if (owner != null && owner != window && owner.IsLoaded)
			{
				window.Owner = owner;
			}
			Attach(window, viewModel);
			return window;
		}

		/// <summary>
		/// Wires a window to its view model; the main window, made by WPF, is wired here too.
		/// </summary>
		public static void Attach(Window window, object viewModel)
		{
			window.DataContext = viewModel;
			if (viewModel is IWindowViewModel windowViewModel)
			{
				windowViewModel.WindowCloseRequested += result =>
				{
					try
					{
						// Only a window shown as a dialog takes a DialogResult.
						window.DialogResult = result;
					}
					catch (InvalidOperationException)
					{
						window.Close();
					}
				};
				windowViewModel.DialogWindowRequested += dialog =>
				{
					dialog.Owner = window;
					dialog.ShowDialog();
				};
				window.Closing += (sender, e) => e.Cancel = !windowViewModel.OnWindowClose();
			}
		}
	}
}

/*
 * Shows printing progress; printing starts once the window has loaded.
 */
namespace BadgeMakerDesignUI.Windows.Printing
{
	public partial class PrintProgressWindow : System.Windows.Window
	{
		public PrintProgressWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// DataContext must already be the progress view model.
		/// </summary>
		private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			((PrintProgressWindowViewModel)DataContext).Start();
		}
	}
}

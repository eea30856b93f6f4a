/*
 * Dialog asking whether the user joins the improvement program; it sets its owner to the active
 * window, or else the main window, and returns the Participate option's checked state as its
 * result.
 */
using System;
using System.Linq;

namespace BadgeMakerDesignUI.Windows
{
	public partial class ImprovementProgramWindow : System.Windows.Window
	{
		public ImprovementProgramWindow()
		{
			this.InitializeComponent();

			try
			{
				this.Owner = System.Windows.Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window.IsActive) ?? System.Windows.Application.Current.MainWindow;
			}
			catch (InvalidOperationException)
			{
			}
		}

		private void OKButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			DialogResult = ParticipateRadioButton.IsChecked;
			Close();
		}
	}
}

/*
 * Code-behind for the settings window; it only loads its XAML.
 */
namespace BadgeMakerDesignUI.Windows
{
	public partial class SettingsWindow : System.Windows.Window
	{
		public SettingsWindow()
		{
			InitializeComponent();
		}
	}
}

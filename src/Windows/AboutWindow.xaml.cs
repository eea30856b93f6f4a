/*
 * Code-behind for the About window; it only loads its XAML.
 */
namespace BadgeMakerDesignUI.Windows
{
	public partial class AboutWindow : System.Windows.Window
	{
		public AboutWindow()
		{
			InitializeComponent();
		}
	}
}

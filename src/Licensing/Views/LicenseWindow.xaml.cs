/*
 * Code-behind for the license entry window; it only loads the XAML-defined content.
 */
namespace BadgeMakerShared.Views.Licensing
{
	public partial class LicenseWindow : System.Windows.Window
	{
		public LicenseWindow()
		{
			InitializeComponent();
		}
	}
}

/*
 * Code-behind for the license information window; it only loads the XAML-defined content.
 */
namespace BadgeMakerShared.Views.Licensing
{
	public partial class LicenseInformationWindow : System.Windows.Window
	{
		public LicenseInformationWindow()
		{
			InitializeComponent();
		}
	}
}

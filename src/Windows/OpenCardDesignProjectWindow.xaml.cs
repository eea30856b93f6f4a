/*
 * Code-behind for the open-design dialog; it only loads its XAML.
 */
namespace BadgeMakerDesignUI.Windows
{
	public partial class OpenCardDesignProjectWindow : System.Windows.Window
	{
		public OpenCardDesignProjectWindow()
		{
			InitializeComponent();
		}
	}
}

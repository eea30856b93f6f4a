/*
 * Code-behind for the print dialog; it only loads its XAML.
 */
namespace BadgeMakerDesignUI.Windows.Printing
{
	public partial class PrintCardWindow : System.Windows.Window
	{
		public PrintCardWindow()
		{
			InitializeComponent();
		}
	}
}

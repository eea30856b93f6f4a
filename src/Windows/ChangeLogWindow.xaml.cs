/*
 * Code-behind for the change log window; it only loads its XAML.
 */
namespace BadgeMakerDesignUI.Windows
{
	public partial class ChangeLogWindow : System.Windows.Window
	{
		public ChangeLogWindow()
		{
			InitializeComponent();
		}
	}
}

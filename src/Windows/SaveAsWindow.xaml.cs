/*
 * Code-behind for the Save As dialog; it only loads its XAML.
 */
namespace BadgeMakerDesignUI.Windows
{
	public partial class SaveAsWindow : System.Windows.Window
	{
		public SaveAsWindow()
		{
			InitializeComponent();
		}
	}
}

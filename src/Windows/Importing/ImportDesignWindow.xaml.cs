/*
 * Code-behind for the import dialog; it only loads its XAML.
 */
namespace BadgeMakerDesignUI.Windows.Importing
{
	public partial class ImportDesignWindow : System.Windows.Window
	{
		public ImportDesignWindow()
		{
			InitializeComponent();
		}
	}
}

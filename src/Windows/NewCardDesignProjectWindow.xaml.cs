namespace BadgeMakerDesignUI.Windows
{
	/// <summary>
	/// Interaction logic for NewCardDesignProjectWindow.xaml
	/// </summary>
	public partial class NewCardDesignProjectWindow : System.Windows.Window
	{
		public NewCardDesignProjectWindow()
		{
			InitializeComponent();
		}
	}
}

/*
 * Holds the editor's current visibility mode and exposes two flags derived from it for binding.
 */
using Logging;
using MVVM;

namespace BadgeMakerDesign.EditorState
{
	public enum EditorVisibility
	{
		FrontOnly,
		FrontAndBack,
		DigitalDocument,
		WalletPass
	}

	/// <summary>
	/// Which views of the selected design the editor shows; shared by all open designs.
	/// </summary>
	public class EditorStateViewModel : ViewModelBase
	{
		private EditorVisibility _editorVisibility;

		public EditorStateViewModel(Settings settings, ILogger logger)
		{
		}

		public EditorVisibility EditorVisibility
		{
			get { return _editorVisibility; }
			// Raises the change on every assignment, even to the same value.
			set { _editorVisibility = value; RaisePropertyChanged(nameof(EditorVisibility)); }
		}

		/// <summary>
		/// FrontOnly and FrontAndBack leave both this flag and IsWalletPassVisible false.
		/// </summary>
		[DependsOnProperty(nameof(EditorVisibility))]
		public bool IsDigitalDocumentVisible => EditorVisibility == EditorVisibility.DigitalDocument;

		[DependsOnProperty(nameof(EditorVisibility))]
		public bool IsWalletPassVisible => EditorVisibility == EditorVisibility.WalletPass;
	}
}

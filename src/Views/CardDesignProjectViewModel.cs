/*
 * Wraps an open card design for the views. It listens to the project's Changed event to mark
 * unsaved changes, which OnSave clears, and it answers layer questions from the live design state.
 * Dispose must be called when the design is closed, because the subscription made in the
 * constructor is the only thing that sets the flag.
 */
using System;
using System.Linq;
using BadgeMakerDesign;
using BadgeMakerDesign.EditorState;
using Design;
using Logging;
using MVVM;

namespace BadgeMakerDesignUI.Views
{
	public class CardDesignProjectViewModel : ViewModelBase, IDisposable
	{
		private bool _hasUnsavedChanges;

		public CardDesignProjectViewModel(ICardDesignProject project, EditorStateViewModel editorState, Settings settings, ILogger logger)
		{
			this.CardDesignProject = project;
			// Dispose removes this handler; after that, project changes no longer set
			// HasUnsavedChanges.
			project.Changed += CardDesignProject_Changed;
		}

		public ICardDesignProject CardDesignProject { get; }
		public string CardDesignName => this.CardDesignProject.Name;

		public bool HasUnsavedChanges
		{
			get { return _hasUnsavedChanges; }
			private set { _hasUnsavedChanges = value; RaisePropertyChanged(nameof(HasUnsavedChanges)); }
		}

		public bool HasSpecialLayerAvailable => HasLayer(LayerType.Special);
		public bool HasOverlayLayerAvailable => HasLayer(LayerType.Overlay);
		// Designs hold no digital document or wallet pass view.
		public bool HasDigitalDocumentView => false;
		public bool HasWalletPass => false;

		/// <summary>
		/// Called once the design is saved; after Save As the design carries its new name.
		/// </summary>
		public void OnSave()
		{
			this.HasUnsavedChanges = false;
			RaisePropertyChanged(nameof(CardDesignName));
		}

		public void Dispose()
		{
			this.CardDesignProject.Changed -= CardDesignProject_Changed;
		}

		private bool HasLayer(LayerType layerType)
		{
			var state = this.CardDesignProject.CardDesignState;
			// Front and back layers are searched together, so a matching layer on either side
			// counts.
			return state.FrontDocument.Layers.Concat(state.BackDocument.Layers).Any(layer => layer.Type == layerType);
		}

		private void CardDesignProject_Changed()
		{
			this.HasUnsavedChanges = true;
		}
	}
}

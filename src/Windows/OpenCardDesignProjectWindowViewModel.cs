/*
 * Lists the store's design names once, at construction, so the user can pick one. OpenCommand only
 * closes the window with true and leaves the choice in SelectedCardDesign. It is enabled only
 * while something is selected.
 */
using System;
using System.Linq;
using BadgeMakerDesign;
using Logging;
using Metrics;
using MVVM;

namespace BadgeMakerDesignUI.Windows
{
	class OpenCardDesignProjectWindowViewModel : ViewModelBase, IWindowViewModel
	{
		public class CardDesignItem
		{
			public string Name { get; set; }
		}

		private CardDesignItem _selectedCardDesign;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		/// <summary>
		/// A projects folder that cannot be read lists no designs.
		/// </summary>
		public OpenCardDesignProjectWindowViewModel(ICardDesignProjectStore store, ILogger logger, IMetrics metrics)
		{
			try
			{
				// Each name becomes an item; the list is not refreshed while the window is open.
				this.CardDesigns = store.GetCardDesignNames().Select(name => new CardDesignItem { Name = name }).ToArray();
			}
			catch (Exception ex)
			{
				logger.Warning("Failed to list the card designs:", ex);
				// On any failure the list is empty, never null, and the constructor does not
				// throw.
				this.CardDesigns = new CardDesignItem[0];
			}
		}

		public CardDesignItem[] CardDesigns { get; }

		public CardDesignItem SelectedCardDesign
		{
			get { return _selectedCardDesign; }
			set { _selectedCardDesign = value; RaisePropertyChanged(nameof(SelectedCardDesign)); }
		}

		public bool OnWindowClose()
		{
			return true;
		}

		[Command]
		public void OpenCommand()
		{
			Raise(WindowCloseRequested, true);
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(SelectedCardDesign))]
		public bool CanOpenCommand()
		{
			return this.SelectedCardDesign != null;
		}
	}
}

/*
 * Collects the size, unit, sides and magstripe choice for a new card design and creates it in the
 * store. The size is held in millimetres in _width and _height. CardWidth and CardHeight convert
 * it to and from the selected unit on every read and write, so switching units never changes the
 * stored size. OkCommand builds the design state from the displayed values. It then either keeps
 * the created project and closes, or shows the store's error and stays open.
 */
using System;
using BadgeMakerDesign;
using Design;
using Localization;
using Logging;
using Metrics;
using MVVM;

namespace BadgeMakerDesignUI.Windows
{
	class NewCardDesignProjectWindowViewModel : ViewModelBase, IWindowViewModel
	{
		/// <summary>
		/// A card size preset (Width and Height in millimetres, 0 for a custom size) or a measurement unit.
		/// </summary>
		public class Option
		{
			public string ID { get; set; }
			public double Width { get; set; }
			public double Height { get; set; }
			public string Name => Localizer.Instance.GetText("NewCardDesign." + ID);
		}

		private readonly ICardDesignProjectStore _store;
		private readonly ILogger _logger;
		private Option _selectedCardSizePreset;
		private Option _selectedMeasurementUnit;
		// The size is kept in millimetres and shown in the selected unit.
		private double _width;
		private double _height;
		private string _errorMessage;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		public NewCardDesignProjectWindowViewModel(ICardDesignProjectStore store, Settings settings, ILogger logger, IMetrics metrics)
		{
			_store = store;
			_logger = logger;
			// The unit is set before the preset because reading CardWidth or CardHeight goes
			// through IsInches, which needs a unit.
			this.SelectedMeasurementUnit = this.MeasurementUnits[0];
			this.SelectedCardSizePreset = this.CardSizePresets[0];
		}

		public Option[] CardSizePresets { get; } =
		{
			new Option { ID = "CR80", Width = 85.6, Height = 53.98 },
			new Option { ID = "CR79", Width = 83.9, Height = 52.1 },
			new Option { ID = "CR100", Width = 98.5, Height = 67 },
			new Option { ID = "Custom" }
		};

		public Option[] MeasurementUnits { get; } = { new Option { ID = "mm" }, new Option { ID = "in" } };

		public string CardDesignName { get; set; }
		public bool IsDoubleSided { get; set; }
		public bool HasMagstripe { get; set; }
		public ICardDesignProject CreatedCardDesignProject { get; private set; }

		public Option SelectedCardSizePreset
		{
			get { return _selectedCardSizePreset; }
			set
			{
				// The preset is stored first because IsCustomSize reads it; the Custom option
				// leaves the previous preset's size in place to be edited.
				_selectedCardSizePreset = value;
				if (!this.IsCustomSize)
				{
					_width = value.Width;
					_height = value.Height;
				}
				RaisePropertyChanged(nameof(SelectedCardSizePreset));
			}
		}

		public Option SelectedMeasurementUnit
		{
			get { return _selectedMeasurementUnit; }
			set { _selectedMeasurementUnit = value; RaisePropertyChanged(nameof(SelectedMeasurementUnit)); }
		}

		[DependsOnProperty(nameof(SelectedCardSizePreset))]
		public bool IsCustomSize => this.SelectedCardSizePreset.Width == 0;

		[DependsOnProperty(nameof(SelectedCardSizePreset), nameof(SelectedMeasurementUnit))]
		public double CardWidth
		{
			get { return FromMillimetres(_width); }
			set { _width = ToMillimetres(value); RaisePropertyChanged(nameof(CardWidth)); }
		}

		[DependsOnProperty(nameof(SelectedCardSizePreset), nameof(SelectedMeasurementUnit))]
		public double CardHeight
		{
			get { return FromMillimetres(_height); }
			set { _height = ToMillimetres(value); RaisePropertyChanged(nameof(CardHeight)); }
		}

		public string ErrorMessage
		{
			get { return _errorMessage; }
			set { _errorMessage = value; RaisePropertyChanged(nameof(ErrorMessage)); }
		}

		public bool OnWindowClose()
		{
			return true;
		}

		[Command]
		public void OkCommand()
		{
			// The design keeps the size in the selected unit, rounded as displayed: CR80 in inches
			// is saved as 3.37 by 2.125 with unit in, not in millimetres.
			var cardDesignState = new CardDesignState
			{
				CardDesign = new CardDesign { Width = this.CardWidth, Height = this.CardHeight, MeasurementUnit = this.SelectedMeasurementUnit.ID },
				IsSingleSided = !this.IsDoubleSided,
				HasMagstripe = this.HasMagstripe
			};
			// The front always gets a content layer; the back gets one only for a double-sided
			// card.
			cardDesignState.FrontDocument.Layers.Add(new LayerState { Type = LayerType.Content });
			if (this.IsDoubleSided)
			{
				cardDesignState.BackDocument.Layers.Add(new LayerState { Type = LayerType.Content });
			}
			try
			{
				this.CreatedCardDesignProject = _store.CreateCardDesign(this.CardDesignName, cardDesignState);
			}
			catch (Exception ex)
			{
				_logger.Warning($"Failed to create card design '{this.CardDesignName}':", ex);
				this.ErrorMessage = ProjectStoreException.GetDialogText(ex);
				return;
			}
			Raise(WindowCloseRequested, true);
		}

		[CommandPredicate]
		[DependsOnProperty(nameof(CardWidth), nameof(CardHeight))]
		public bool CanOkCommand()
		{
			// Checks the millimetre fields, so the unit makes no difference; a zero or negative
			// size typed in disables OK.
			return _width > 0 && _height > 0;
		}

		private bool IsInches => this.SelectedMeasurementUnit.ID == "in";

		private double FromMillimetres(double value)
		{
			// Inches are rounded to three places, e.g. 85.6 mm shows as 3.37 and 53.98 mm as
			// 2.125.
			return this.IsInches ? Math.Round(value / 25.4, 3) : value;
		}

		private double ToMillimetres(double value)
		{
			return this.IsInches ? value * 25.4 : value;
		}
	}
}

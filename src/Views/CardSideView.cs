using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Design;

namespace BadgeMakerDesignUI.Views
{
	/// <summary>
	/// One side of a card design at its real size (96 units per inch), drawn for the main
	/// window's tabs and for printing.
	/// </summary>
	public class CardSideView : Canvas
	{
		public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(CardDesignState), typeof(CardSideView), new PropertyMetadata(null, OnChanged));
		public static readonly DependencyProperty IsBackProperty = DependencyProperty.Register(nameof(IsBack), typeof(bool), typeof(CardSideView), new PropertyMetadata(false, OnChanged));

		public CardDesignState State
		{
			get { return (CardDesignState)GetValue(StateProperty); }
			set { SetValue(StateProperty, value); }
		}

		public bool IsBack
		{
			get { return (bool)GetValue(IsBackProperty); }
			set { SetValue(IsBackProperty, value); }
		}

		/// <summary>
		/// A printed side has no outline and no magstripe, as ink would spoil the stripe. Set it
		/// before State.
		/// </summary>
		public bool IsForPrinting { get; set; }

		public static BitmapImage LoadImage(byte[] data)
		{
			var image = new BitmapImage();
			image.BeginInit();
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = new MemoryStream(data);
			image.EndInit();
			return image;
		}

		private static void OnChanged(DependencyObject view, DependencyPropertyChangedEventArgs e)
		{
			((CardSideView)view).Rebuild();
		}

		private void Rebuild()
		{
			this.Children.Clear();
			var state = this.State;
			if (state == null)
			{
				return;
			}
			double scale = state.CardDesign.MeasurementUnit == "in" ? 96 : 96 / 25.4;
			this.Width = state.CardDesign.Width * scale;
			this.Height = state.CardDesign.Height * scale;
			// Card corners are rounded by about 1/8 inch.
			this.Clip = new RectangleGeometry(new Rect(0, 0, this.Width, this.Height), 12, 12);
			this.Children.Add(new Rectangle { Width = this.Width, Height = this.Height, RadiusX = 12, RadiusY = 12, Fill = Brushes.White, Stroke = this.IsForPrinting ? null : Brushes.Gray });

			var document = this.IsBack ? state.BackDocument : state.FrontDocument;
			foreach (var element in document.Layers.SelectMany(layer => layer.Elements))
			{
				FrameworkElement child;
				if (element is TextElementState text)
				{
					// Font sizes are in points.
					child = new TextBlock { Text = text.Text, FontFamily = new FontFamily(text.FontFamilyName), FontSize = text.FontSize * 96 / 72, TextWrapping = TextWrapping.Wrap };
				}
				else if (element is ImageElementState image)
				{
					child = new Image { Source = LoadImage(image.ImageData) };
				}
				else
				{
					continue;
				}
				child.Width = element.Width * scale;
				child.Height = element.Height * scale;
				SetLeft(child, element.X * scale);
				SetTop(child, element.Y * scale);
				this.Children.Add(child);
			}

			if (this.IsBack && state.HasMagstripe && !this.IsForPrinting)
			{
				// A common 1/2 inch stripe, about 0.2 inch below the top edge.
				var stripe = new Rectangle { Width = this.Width, Height = 48, Fill = Brushes.DimGray };
				SetTop(stripe, 19);
				this.Children.Add(stripe);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BadgeMakerDesignUI.Views;
using CardPrinting;
using Design;
using Localization;
using Logging;

namespace BadgeMakerDesign.Printing
{
	public enum ImplementationKind
	{
		PrintTicket
	}

	public class PrintJob
	{
		public int Copies { get; set; }

		/// <summary>
		/// The back is printed only when the design has one.
		/// </summary>
		public bool PrintBothSides { get; set; }
	}

	internal class PrinterWorker
	{
		// ERROR_NOT_READY: "The device is not ready."
		private const int ErrorNotReady = 21;
		private readonly string _printerName;
		private readonly string _driverName;
		private readonly ImplementationKind _kind;
		private readonly Devmode _devmode;
		private readonly PrintJob[] _printJobs;
		private readonly ICardDesignProject _project;
		private readonly ILogger _logger;
		private readonly bool _isEvaluation;
		private readonly byte[] _watermarkImageData;
		private bool _isCancelled;

		public event Action ProgressChanged;

		public PrinterWorker(string printerName, string driverName, ImplementationKind kind, Devmode devmode, IEnumerable<PrintJob> printJobs, ICardDesignProject project, ILogger logger, bool isEvaluation, byte[] watermarkImageData)
		{
			_printerName = printerName;
			_driverName = driverName;
			_kind = kind;
			_devmode = devmode;
			_printJobs = printJobs.ToArray();
			_project = project;
			_logger = logger;
			_isEvaluation = isEvaluation;
			_watermarkImageData = watermarkImageData;
		}

		/// <summary>
		/// From 0 to 1: the part of the sides sent to the printer.
		/// </summary>
		public double Progress { get; private set; }
		public bool IsRunning { get; private set; }

		/// <summary>
		/// A queue that is offline or in error is reported like a driver that cannot be used.
		/// No queue property tells that a printer needs spooling disabled, so that is never asked.
		/// </summary>
		public PrinterWorkerErrorState CheckForErrors(IEnumerable<PrintJob> printJobs)
		{
			PrinterDriverState driverState = PrinterDriverState.Check(_printerName);
			if (driverState.State == DriverState.OK)
			{
				using (PrintQueue queue = Devmode.OpenQueue(_printerName))
				{
					if ((queue.QueueStatus & (PrintQueueStatus.Offline | PrintQueueStatus.Error | PrintQueueStatus.NotAvailable)) != 0)
					{
						_logger.Warning("Print queue '{0}' is {1}.", _printerName, queue.QueueStatus);
						driverState = new PrinterDriverState(DriverState.FailedToLoadDll, new DriverDllInfo[0], ErrorNotReady);
					}
				}
			}
			return new PrinterWorkerErrorState(_printerName, false, driverState);
		}

		/// <summary>
		/// Stops before the next side.
		/// </summary>
		public void Cancel()
		{
			_isCancelled = true;
		}

		/// <summary>
		/// Runs on the UI thread, which the card views need; the dispatcher is given back after
		/// each side so that progress shows and Cancel is heard. Each job is one document of one
		/// page per side, so the back of a card follows its front.
		/// </summary>
		public async Task PrintAsync()
		{
			IsRunning = true;
			try
			{
				CardDesignState state = _project.CardDesignState;
				bool[] sides = state.IsSingleSided ? new[] { false } : new[] { false, true };
				int total = _printJobs.Sum(job => job.PrintBothSides ? sides.Length : 1);
				int done = 0;
				_logger.Info("Printing {0} side(s) on '{1}' ({2}, {3}).", total, _printerName, _driverName, _kind);
				using (PrintQueue queue = Devmode.OpenQueue(_printerName))
				{
					foreach (PrintJob job in _printJobs)
					{
						if (_isCancelled)
						{
							break;
						}
						PrintTicket ticket = _devmode.ToPrintTicket(_printerName);
						ticket.CopyCount = job.Copies;
						var collator = PrintQueue.CreateXpsDocumentWriter(queue).CreateVisualsCollator(ticket, ticket);
						collator.BeginBatchWrite();
						foreach (bool isBack in sides.Take(job.PrintBothSides ? sides.Length : 1))
						{
							if (_isCancelled)
							{
								break;
							}
							collator.Write(RenderSide(state, isBack), ticket);
							Progress = ++done / (double)total;
							ProgressChanged?.Invoke();
							await Dispatcher.Yield(DispatcherPriority.Background);
						}
						collator.EndBatchWrite();
					}
				}
				_logger.Info(_isCancelled ? "Printing cancelled." : "Printing done.");
			}
			catch (Exception ex)
			{
				_logger.Warning("Printing failed:", ex);
				throw;
			}
			finally
			{
				IsRunning = false;
			}
		}

		private CardSideView RenderSide(CardDesignState state, bool isBack)
		{
			var view = new CardSideView { IsForPrinting = true, State = state, IsBack = isBack };
			// The evaluation mark is part of the trial's terms: every printed side carries it.
			if (_isEvaluation)
			{
				view.Children.Add(CreateWatermark(view.Width, view.Height));
			}
			var size = new Size(view.Width, view.Height);
			view.Measure(size);
			view.Arrange(new Rect(size));
			view.UpdateLayout();
			return view;
		}

		private FrameworkElement CreateWatermark(double width, double height)
		{
			if (_watermarkImageData != null)
			{
				return new Image { Source = CardSideView.LoadImage(_watermarkImageData), Width = width, Height = height };
			}
			var text = new TextBlock
			{
				Text = Localizer.Instance.GetText("Printing.EvaluationWatermark"),
				FontWeight = FontWeights.Bold,
				Foreground = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128)),
				// From the bottom left corner to the top right one.
				LayoutTransform = new RotateTransform(-Math.Atan2(height, width) * 180 / Math.PI)
			};
			return new Viewbox { Width = width, Height = height, Child = text };
		}
	}
}

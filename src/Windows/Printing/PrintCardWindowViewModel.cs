/*
 * Holds the print dialog's choices, the number of copies and whether to print both sides, for a
 * named printer and card size. Print logs the choice and closes with true, and Cancel closes with
 * false. CreatePrintJobs turns the choices into a single job.
 */
using System;
using BadgeMakerDesign.Printing;
using Design;
using Logging;

namespace BadgeMakerDesignUI.Windows.Printing
{
	class PrintCardWindowViewModel : MVVM.ViewModelBase, MVVM.IWindowViewModel
	{
		private readonly ILogger _logger;
		private int _copies = 1;
		private bool _printBothSides = true;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		public PrintCardWindowViewModel(CardDesign cardDesign, string printerName, ILogger logger)
		{
			_logger = logger;
			this.PrinterName = printerName;
			// Shows the design's own unit, e.g. 85.6 x 53.98 mm.
			this.CardSize = $"{cardDesign.Width} x {cardDesign.Height} {cardDesign.MeasurementUnit}";
		}

		public string PrinterName { get; }
		public string CardSize { get; }

		public int Copies
		{
			get { return _copies; }
			// These notification names are string literals, and DependsOnProperty on
			// CanPrintCommand uses them too; renaming a property means changing them as well.
			set { _copies = value; RaisePropertyChanged("Copies"); }
		}

		public bool PrintBothSides
		{
			get { return _printBothSides; }
			set { _printBothSides = value; RaisePropertyChanged("PrintBothSides"); }
		}

		public bool OnWindowClose()
		{
			return true;
		}

		public PrintJob[] CreatePrintJobs()
		{
			return new[] { new PrintJob { Copies = this.Copies, PrintBothSides = this.PrintBothSides } };
		}

		[MVVM.Command]
		public void PrintCommand()
		{
			_logger.Info("Printing {0} copies on '{1}', both sides: {2}.", this.Copies, this.PrinterName, this.PrintBothSides);
			Raise(WindowCloseRequested, true);
		}

		[MVVM.CommandPredicate]
		[MVVM.DependsOnProperty("Copies")]
		public bool CanPrintCommand()
		{
			return this.Copies > 0;
		}

		[MVVM.Command]
		public void CancelCommand()
		{
			Raise(WindowCloseRequested, false);
		}
	}
}

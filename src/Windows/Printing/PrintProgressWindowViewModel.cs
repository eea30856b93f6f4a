/*
 * Runs a printer worker while its window is open and passes the worker's progress on to the view.
 * Start awaits the print, records the result as a Print metric, and closes the window with true
 * only when printing completed. Cancelling, by the command or by trying to close the window, only
 * asks the worker to stop. The window closes once Start finishes.
 */
using System;
using System.Collections.Generic;
using BadgeMakerDesign.Printing;
using BadgeMakerShared;
using Localization;
using Metrics;

namespace BadgeMakerDesignUI.Windows.Printing
{
	class PrintProgressWindowViewModel : MVVM.ViewModelBase, MVVM.IWindowViewModel, IDisposable
	{
		private readonly PrinterWorker _worker;
		private readonly IMetrics _metrics;
		private bool _isCancelled;
		public event Action<bool> WindowCloseRequested;
		public event Action<System.Windows.Window> DialogWindowRequested;

		public PrintProgressWindowViewModel(PrinterWorker worker, IMetrics metrics)
		{
			_worker = worker;
			_metrics = metrics;
			_worker.ProgressChanged += OnProgressChanged;
		}

		public double Progress => _worker.Progress;

		/// <summary>
		/// Run by the window once it is shown; closes it when the worker is done.
		/// </summary>
		public async void Start()
		{
			string result = "Completed";
			try
			{
				await _worker.PrintAsync();
				// The flag, not the worker, decides between Completed and Cancelled.
				if (_isCancelled)
				{
					result = "Cancelled";
				}
			}
			catch (Exception ex)
			{
				result = "Failed";
				MessageBox.Show(new[] { Localizer.Instance.GetText("Printing.Failed"), ex.Message }, Localizer.Instance.GetText("Common.Error"), MessageBoxButtons.Close);
			}
			_metrics.Event("Print", new Dictionary<string, object> { { "Result", result } });
			Raise(WindowCloseRequested, result == "Completed");
		}

		/// <summary>
		/// Closing the window while printing cancels; the window closes once the worker stops.
		/// </summary>
		public bool OnWindowClose()
		{
			if (_worker.IsRunning)
			{
				CancelCommand();
				// Refuses this close; Start closes the window after the worker stops.
				return false;
			}
			return true;
		}

		[MVVM.Command]
		public void CancelCommand()
		{
			_isCancelled = true;
			_worker.Cancel();
		}

		public void Dispose()
		{
			_worker.ProgressChanged -= OnProgressChanged;
			_worker.Cancel();
		}

		private void OnProgressChanged()
		{
			RaisePropertyChanged("Progress");
		}
	}
}

/*
 * Wraps the WPF message box in the suite's own button and result enums, mapping each native answer
 * back to one of them. It also adds an error dialog that offers to send an exception report.
 * Sending that report turns metrics on for that one report only and then restores the previous
 * setting.
 */
using System;
using System.Collections.Generic;
using Localization;
using Metrics;

namespace BadgeMakerShared
{
	public enum MessageBoxButtons
	{
		RetryCancel,
		Close,
		YesNoCancel,
		OKCancel
	}

	public enum MessageBoxResult
	{
		None,
		OK,
		Cancel,
		Yes,
		No,
		Retry
	}

	/// <summary>
	/// Built on System.Windows.MessageBox, which any thread may show. RetryCancel shows OK and
	/// Cancel, with OK answering Retry.
	/// </summary>
	public static class MessageBox
	{
		public static MessageBoxResult Show(string[] lines, string caption, MessageBoxButtons buttons)
		{
			// The lines are joined with the platform newline into one text.
			return Show(string.Join(Environment.NewLine, lines), caption, buttons);
		}

		public static MessageBoxResult Show(string text, string caption, MessageBoxButtons buttons)
		{
			switch (buttons)
			{
				case MessageBoxButtons.RetryCancel:
					// OK maps to Retry; any other answer, including closing the box, maps to
					// Cancel.
					return System.Windows.MessageBox.Show(text, caption, System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.OK ? MessageBoxResult.Retry : MessageBoxResult.Cancel;
				case MessageBoxButtons.YesNoCancel:
					var result = System.Windows.MessageBox.Show(text, caption, System.Windows.MessageBoxButton.YesNoCancel);
					// Closing the box without a choice counts as Cancel.
					return result == System.Windows.MessageBoxResult.Yes ? MessageBoxResult.Yes : result == System.Windows.MessageBoxResult.No ? MessageBoxResult.No : MessageBoxResult.Cancel;
				case MessageBoxButtons.OKCancel:
					return System.Windows.MessageBox.Show(text, caption, System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
				// Close, or any other value, shows a single OK button and always reports OK.
				default:
					System.Windows.MessageBox.Show(text, caption, System.Windows.MessageBoxButton.OK);
					return MessageBoxResult.OK;
			}
		}
	}

	/// <summary>
	/// Shows an error and asks whether to send its report; an agreed report is sent even when
	/// metrics are otherwise off.
	/// </summary>
	public static class ExceptionReportBox
	{
		public static bool Show(string title, Exception exception, IMetrics metrics, Dictionary<string, object> properties = null)
		{
			// The exception message fills the placeholder of the localized text, and the report is
			// tagged Manual.
			return Ask(title, Localizer.Instance.GetText("ExceptionReport.Message(error)", exception.Message), exception, "Manual", metrics, properties);
		}

		public static bool ShowCrash(Exception exception, IMetrics metrics)
		{
			return Ask(Localizer.Instance.GetText("ExceptionReport.CrashTitle"), Localizer.Instance.GetText("ExceptionReport.CrashMessage(error)", exception.Message), exception, "Crash", metrics, null);
		}

		private static bool Ask(string title, string text, Exception exception, string kind, IMetrics metrics, Dictionary<string, object> properties)
		{
			// Any answer but Yes, including closing the box, sends nothing and returns false.
			if (System.Windows.MessageBox.Show(text, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Error) != System.Windows.MessageBoxResult.Yes)
			{
				return false;
			}
			// The previous setting is restored after Send, so agreeing to one report does not turn
			// on general tracking.
			var wasEnabled = metrics.IsEnabled;
			metrics.IsEnabled = true;
			metrics.Exception(exception, kind, properties);
			metrics.Send();
			metrics.IsEnabled = wasEnabled;
			return true;
		}
	}
}

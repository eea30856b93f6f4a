/*
 * Stores a window's normal bounds and its maximized state in a semicolon-separated text file, and
 * reads them back. Numbers use the invariant culture, so a file written under one locale parses
 * under another.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace MVVM
{
	/// <summary>
	/// Keeps a window's position, size and state in a one-line file.
	/// </summary>
	public static class WindowPlacementHelper
	{
		public static void SaveWindowPlacement(Window window, string path)
		{
			// A maximized or minimized window uses RestoreBounds, its normal size, so the
			// maximized screen size is not stored.
			var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
			// Minimized is saved as Normal, so a window closed while minimized reopens visible.
			var state = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
			// Writes, for example, "100;50;800;600;Maximized".
			File.WriteAllText(path, string.Join(";", bounds.Left.ToString(CultureInfo.InvariantCulture), bounds.Top.ToString(CultureInfo.InvariantCulture), bounds.Width.ToString(CultureInfo.InvariantCulture), bounds.Height.ToString(CultureInfo.InvariantCulture), state));
		}

		public static void RestoreWindow(Window window, string path)
		{
			// With no file, the window keeps the placement set in XAML.
			if (!File.Exists(path))
			{
				return;
			}
			var parts = File.ReadAllText(path).Split(';');
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = double.Parse(parts[0], CultureInfo.InvariantCulture);
			window.Top = double.Parse(parts[1], CultureInfo.InvariantCulture);
			window.Width = double.Parse(parts[2], CultureInfo.InvariantCulture);
			window.Height = double.Parse(parts[3], CultureInfo.InvariantCulture);
			window.WindowState = (WindowState)Enum.Parse(typeof(WindowState), parts[4]);
		}
	}
}

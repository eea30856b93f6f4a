using System;
using System.Windows;

namespace MVVM
{
	public interface IWindowViewModel
	{
		event Action<bool> WindowCloseRequested;
		event Action<Window> DialogWindowRequested;

		/// <summary>
		/// False keeps the window open.
		/// </summary>
		bool OnWindowClose();
	}
}
